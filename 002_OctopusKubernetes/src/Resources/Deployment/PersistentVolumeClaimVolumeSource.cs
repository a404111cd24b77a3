/*
 * Holds a claim name that every read passes through GetTrimmedField.
 */
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.Deployment
{
    public class PersistentVolumeClaimVolumeSource
    {
        string claimName;

        public string ClaimName { get => claimName.GetTrimmedField(); set => claimName = value; }
    }
}
