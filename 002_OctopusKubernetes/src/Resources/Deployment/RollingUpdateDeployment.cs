/*
 * Holds max unavailable and max surge as trimmed-or-null strings written double-quoted in YAML. No
 * Valid flag checks their form, and HasValues is true when either is non-null.
 */
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.Deployment
{
    public class RollingUpdateDeployment : IHasValue
    {
        string maxUnavailable;
        string maxSurge;

        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.DoubleQuoted)]
        public string MaxUnavailable { get => maxUnavailable.GetTrimmedOrNullField(); set => maxUnavailable = value; }

        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.DoubleQuoted)]
        public string MaxSurge { get => maxSurge.GetTrimmedOrNullField(); set => maxSurge = value; }

        public bool HasValues()
        {
            return MaxUnavailable != null ||
                   MaxSurge != null;
        }
    }
}
