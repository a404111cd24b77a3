/*
 * Wraps a NameKey reference to a config map entry used as an environment source.
 */
namespace Octopus.Kubernetes.Resources.Deployment
{
    public class ConfigMapEnvSource
    {
        public NameKey ConfigMapKeyRef { get; set; }
    }
}
