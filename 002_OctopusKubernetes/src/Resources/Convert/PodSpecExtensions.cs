using System.Collections.Generic;
using Octopus.Kubernetes.Resources.Deployment;
using Octopus.Kubernetes.Serialization;

namespace Octopus.Kubernetes.Resources.Convert
{
    /// <summary>
    /// The parts of a pod spec read from YAML that PodSpec itself does not hold; null for a spec
    /// built from the step form.
    /// </summary>
    internal static class PodSpecExtensions
    {
        public static IEnumerable<VolumeDefinition> VolumeDefinitions(this PodSpec spec) => (spec as PodSpecDefinition)?.VolumeDefinitions;

        public static IEnumerable<Toleration> Tolerations(this PodSpec spec) => (spec as PodSpecDefinition)?.Tolerations;
    }
}
