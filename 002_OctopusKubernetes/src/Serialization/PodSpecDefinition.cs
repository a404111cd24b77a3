/*
 * Reads a pod spec from YAML into PodSpec's single Containers list. The containers and
 * initContainers setters each store their own list with null entries dropped, then rebuild
 * Containers as containers followed by init containers. The result is therefore the same whichever
 * setter the deserializer calls first, and a section it never reaches stays empty. Volumes and
 * tolerations stay on this class, where PodSpecExtensions reads them.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Kubernetes.Resources.Deployment;
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Serialization
{
    /// <summary>
    /// A pod spec read from YAML. Containers and init containers go into the one list PodSpec
    /// keeps, init containers marked as such, whichever order the YAML gives them in.
    /// </summary>
    internal class PodSpecDefinition : PodSpec
    {
        /// <summary>
        /// Both lists start empty so that the first setter to run has a list to concatenate with.
        /// </summary>
        IEnumerable<Container> containerDefinitions = new List<Container>();
        IEnumerable<Container> initContainerDefinitions = new List<Container>();

        public PodSpecDefinition()
        {
            // A YAML spec with neither section keeps an empty Containers list, not null.
            Containers = new List<Container>();
        }

        [YamlMember(Alias = "containers")]
        public IEnumerable<Container> ContainerDefinitions
        {
            get => containerDefinitions;
            set
            {
                containerDefinitions = value?.Where(c => c != null).ToList() ?? new List<Container>();
                Containers = containerDefinitions.Concat(initContainerDefinitions).ToList();
            }
        }

        [YamlMember(Alias = "initContainers")]
        public IEnumerable<Container> InitContainerDefinitions
        {
            get => initContainerDefinitions;
            set
            {
                initContainerDefinitions = value?.Where(c => c != null).ToList() ?? new List<Container>();
                foreach (var container in initContainerDefinitions)
                {
                    // The flag is set on the container objects themselves before they join
                    // Containers.
                    container.InitContainer = "True";
                }
                Containers = containerDefinitions.Concat(initContainerDefinitions).ToList();
            }
        }

        /// <summary>
        /// YamlToResource ignores PodSpec.Volumes, so volumes are read into this list instead.
        /// </summary>
        [YamlMember(Alias = "volumes")]
        public IEnumerable<VolumeDefinition> VolumeDefinitions { get; set; }

        public IEnumerable<Toleration> Tolerations { get; set; }
    }

    /// <summary>
    /// Volume sources other than these four are skipped, since the deserializer ignores unmatched
    /// properties.
    /// </summary>
    internal class VolumeDefinition
    {
        public string Name { get; set; }
        public DownwardAPIVolumeSource DownwardAPI { get; set; }
        public EmptyDirDefinition EmptyDir { get; set; }
        public ConfigMapVolumeSource ConfigMap { get; set; }
        public SecretVolumeSource Secret { get; set; }
    }

    public class DownwardAPIVolumeSource
    {
        public IEnumerable<DownwardAPIVolumeFile> Items { get; set; }
    }

    public class DownwardAPIVolumeFile
    {
        public string Path { get; set; }
    }

    public class EmptyDirDefinition : EmptyDirVolumeSource
    {
        public string SizeLimit { get; set; }
    }

    public class Toleration
    {
        public long? TolerationSeconds { get; set; }
    }
}
