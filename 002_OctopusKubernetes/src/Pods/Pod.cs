/*
 * Models a pod as just its spec, a list of pod containers.
 */
using System.Collections.Generic;
using Container = Octopus.Kubernetes.Resources.Pod.Container;

namespace Octopus.Kubernetes.Pods
{
    public class Pod
    {
        public PodSpec Spec { get; set; }
    }

    public class PodSpec
    {
        public IEnumerable<Container> Containers { get; set; }
    }
}
