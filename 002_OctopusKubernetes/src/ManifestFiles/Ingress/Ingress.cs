using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.ManifestFiles.Ingress
{
    /// <summary>
    /// An ingress as a manifest file gives it (backend: serviceName and servicePort).
    /// </summary>
    public class Ingress
    {
        public IngressSpec Spec { get; set; }
    }

    public class IngressSpec
    {
        public IngressBackend Backend { get; set; }
        public IEnumerable<IngressRule> Rules { get; set; }
    }

    public class IngressRule
    {
        /// <summary>
        /// Empty, not null, when the rule has no http section, so its paths can be read either way.
        /// </summary>
        [YamlMember(Alias = "http")]
        public HttpIngressRuleValue HttpRule { get; set; } = new HttpIngressRuleValue();

        /// <summary>
        /// The http section must route at least one path.
        /// </summary>
        public bool HttpValueValid => HttpRule?.Paths?.Any() == true;
    }

    public class HttpIngressRuleValue
    {
        public IEnumerable<HttpIngressPath> Paths { get; set; } = new List<HttpIngressPath>();
    }

    public class HttpIngressPath
    {
        public IngressBackend Backend { get; set; }
    }

    public class IngressBackend : Resources.Ingress.IngressBackend
    {
        /// <summary>
        /// The service port must be given, as a name or a number from 1 to 65535.
        /// </summary>
        public bool PortValueValid => ServicePortValid;
    }
}
