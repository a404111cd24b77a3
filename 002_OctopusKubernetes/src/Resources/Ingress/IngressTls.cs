/*
 * Immutable TLS entry of an Ingress spec; the constructor turns null hosts into an empty sequence,
 * so Hosts is never null.
 */
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Kubernetes.Resources.Ingress
{
    public class IngressTls
    {
        public IngressTls(string secretName, IEnumerable<string> hosts)
        {
            SecretName = secretName;
            Hosts = hosts ?? Enumerable.Empty<string>();
        }
        
        public IEnumerable<string> Hosts { get; private set; }
        public string SecretName { get; private set; }
    }
}
