/*
 * Carries a single FieldRef, with no trimming or emptiness check.
 */
namespace Octopus.Kubernetes.Resources.Deployment
{
    public class ObjectFieldEnvSource
    {
        public FieldRef FieldRef { get; set; }
    }
}
