/*
 * Ingress spec whose getters turn empty parts into null: Rules drops null entries and is null when
 * none remain, and Backend is null without a service name or port.
 */
using System.Collections.Generic;

namespace Octopus.Kubernetes.Resources.Ingress
{
    public class IngressSpec
    {
        private IEnumerable<IngressRule> rules;
        private IngressBackend backend;

        public IEnumerable<IngressTls> Tls { get; set; }

        public IEnumerable<IngressRule> Rules
        {
            get => rules.NullCollectionWithNull();
            set => rules = value;
        }

        public IngressBackend Backend
        {
            get => backend?.HasValues() == true ? backend : null;
            set => backend = value;
        }
    }
}
