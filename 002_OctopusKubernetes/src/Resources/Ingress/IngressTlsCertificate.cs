using System.Collections.Generic;

namespace Octopus.Kubernetes.Resources.Ingress
{
    /// <summary>
    /// TLS input as entered, holding a certificate variable name and its hosts.
    /// </summary>
    public class IngressTlsCertificate
    {
        public string CertificateVariableName { get; set; }
        // Use list (not IEnumerable) as its null check is more convenient
        public IList<string> Hosts { get; set; }
    }
}
