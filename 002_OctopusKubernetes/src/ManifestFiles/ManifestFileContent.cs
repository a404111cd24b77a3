using System.Collections.Generic;

namespace Octopus.Kubernetes.ManifestFiles
{
    /// <summary>
    /// Manifest files by name, each holding one or more YAML documents.
    /// </summary>
    public class ManifestFileContent
    {
        public ManifestFileContent(IDictionary<string, string> files)
        {
            Files = files;
        }

        public IDictionary<string, string> Files { get; }
    }
}
