/*
 * Carries a single NameKey as SecretKeyRef, with no trimming or checks.
 */
namespace Octopus.Kubernetes.Resources.Deployment
{
    public class SecretEnvSource
    {
        public NameKey SecretKeyRef { get; set; }
    }
}
