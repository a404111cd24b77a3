/*
 * Describes a config map volume: its Name, read back through GetTrimmedField, and the key-path
 * Items to project.
 */
using System.Collections.Generic;

namespace Octopus.Kubernetes.Resources.Deployment
{
    internal class ConfigMapVolumeSource
    {
        private string name;
        public IEnumerable<KeyPath> Items { get; set; }

        public string Name
        {
            get => name.GetTrimmedField();
            set => name = value;
        }
    }
}
