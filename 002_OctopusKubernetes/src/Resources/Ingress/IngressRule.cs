/*
 * Ingress rule keyed by host: the host is trimmed, blank reads as null, and HostValid checks it
 * against the host patterns.
 */
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.Ingress
{
    public class IngressRule
    {
        private string host;

        public string Host
        {
            get => host.GetTrimmedOrNullField();
            set => host = value;
        }

        [YamlIgnore]
        public bool HostValid
        {
            get
            {
                if (this.Host.IsEmptyOrVariable())
                {
                    return true;
                }

                // Hosts with an asterisk, such as *.example.com, use the wildcard pattern; empty
                // and #{ values pass before either regex runs.
                if (this.Host.Contains("*"))
                {
                    return ResourceValidation.HostRegexWildCard.IsMatch(this.Host);
                }
                return ResourceValidation.HostRegex.IsMatch(this.Host);
            }
        }

        public HTTPIngressRuleValue Http { get; set; }
    }
}
