/*
 * Pairs pod metadata with a PodSpec; both are plain settable properties.
 */
namespace Octopus.Kubernetes.Resources.Deployment
{
    public class PodTemplateSpec
    {
        public ObjectMeta Metadata { get; set; }

        public PodSpec Spec { get; set; }
    }
}
