/*
 * Holds a network policy's spec as objects and answers checks on it through NetworkPolicySpec's
 * computed properties. Each validity check walks the ingress or egress rules down to their ports
 * or peers. A missing list at any level counts as passing, so a spec with no rules is valid. Port
 * protocols are compared with the fixed TCP, UDP and SCTP list, peers check their own shape in
 * TypeValid, and the pod selector's labels and expressions go to KeyValidationHelper.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Kubernetes.Resources;
using Octopus.Kubernetes.Resources.Convert;
using Octopus.Kubernetes.Resources.Deployment;

namespace Octopus.Kubernetes.NetworkPolicy
{
    public class NetworkPolicy
    {
        public NetworkPolicySpec Spec { get; set; }
    }

    public class NetworkPolicySpec
    {
        static readonly string[] Protocols = { "TCP", "UDP", "SCTP" };

        public LabelSelector PodSelector { get; set; }
        public IEnumerable<string> PolicyTypes { get; set; }
        public IEnumerable<NetworkPolicyIngressRule> Ingress { get; set; }
        public IEnumerable<NetworkPolicyEgressRule> Egress { get; set; }

        /// <summary>
        /// A pod selector given as {} (it selects every pod).
        /// </summary>
        public bool PodSelectorIsEmpty => PodSelector != null && !PodSelector.HasValues();

        /// <summary>
        /// The Ingress policy type is declared, but no ingress rule is given.
        /// </summary>
        public bool IngressIsEmpty => PolicyTypes?.Contains("Ingress") == true && Ingress?.Any() != true;

        /// <summary>
        /// True only when PolicyTypes names "Egress" and Egress is null or has no rules; a null
        /// PolicyTypes gives false.
        /// </summary>
        public bool EgressIsEmpty => PolicyTypes?.Contains("Egress") == true && Egress?.Any() != true;

        public bool IngressPortProtocolValid => Ingress?.All(r => PortProtocolsValid(r.Ports)) ?? true;

        /// <summary>
        /// A rule with no From list passes; otherwise each of its peers must pass TypeValid.
        /// </summary>
        public bool IngressFromTypeValid => Ingress?.All(r => r.From?.All(p => p.TypeValid) ?? true) ?? true;

        public bool EgressPortProtocolValid => Egress?.All(r => PortProtocolsValid(r.Ports)) ?? true;

        public bool EgressToTypeValid => Egress?.All(r => r.To?.All(p => p.TypeValid) ?? true) ?? true;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a null selector passes and otherwise both the
        /// labels and the expressions must pass.
        /// </summary>
        public bool PodSelectorValid => PodSelector == null ||
                                        (PodSelector.MatchLabels?.All(KeyValidationHelper.ValidateTuple) ?? true) &&
                                        (PodSelector.MatchExpressions?.All(KeyValidationHelper.LabelSelectorIsValid) ?? true);

        static bool PortProtocolsValid(IEnumerable<NetworkPolicyPort> ports) => ports?.All(p => p.Protocol.IsEmptyOrVariableOrFixedValue(Protocols)) ?? true;
    }

    public class NetworkPolicyIngressRule
    {
        public IEnumerable<NetworkPolicyPort> Ports { get; set; }
        public IEnumerable<NetworkPolicyPeer> From { get; set; }
    }

    public class NetworkPolicyEgressRule
    {
        public IEnumerable<NetworkPolicyPort> Ports { get; set; }
        public IEnumerable<NetworkPolicyPeer> To { get; set; }
    }

    public class NetworkPolicyPort
    {
        public string Protocol { get; set; }
    }

    /// <summary>
    /// Example: an IP block plus a namespace selector gives true != true, which is false; a peer
    /// with none of the three gives false != false, also false.
    /// </summary>
    public class NetworkPolicyPeer
    {
        public LabelSelector PodSelector { get; set; }
        public LabelSelector NamespaceSelector { get; set; }
        public IPBlock IpBlock { get; set; }

        /// <summary>
        /// A peer is either an IP block or pod and namespace selectors, one of the two.
        /// </summary>
        public bool TypeValid => (IpBlock != null) != (PodSelector != null || NamespaceSelector != null);
    }

    public class IPBlock
    {
        public string Cidr { get; set; }
    }
}
