/*
 * Holds a secret name, trimmed by GetTrimmedField on read, and an unfiltered list of KeyPath
 * items.
 */
using System.Collections.Generic;

namespace Octopus.Kubernetes.Resources.Deployment
{
    public class SecretVolumeSource
    {
        string secretName;

        public string SecretName { get => secretName.GetTrimmedField(); set => secretName = value; }

        public IEnumerable<KeyPath> Items { get; set; }
    }
}
