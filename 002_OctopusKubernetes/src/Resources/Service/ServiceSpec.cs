/*
 * Holds the spec part of a Kubernetes Service and normalises fields as they are read. Blank
 * strings become null, blank selector entries disappear and selector keys are trimmed. Ports drops
 * null entries and clears node ports for the ClusterIP type.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Kubernetes.Resources.Service
{
    public class ServiceSpec
    {
        // Backing fields for Spec
        private string type;
        private IDictionary<string, string> selector;
        private string clusterIp;
        private string loadBalancerIp;
        private IEnumerable<ServicePort> ports;

        public string Type
        {
            // Only trims, so a whitespace-only type reads as an empty string, not null.
            get => type.GetTrimmedField();
            set => type = value;
        }

        // Validate that:
        // There are no empty keys
        // All keys are legal (can use regex)
        // All values are <= 63 characters
        public IDictionary<string, string> Selector
        {
            get => selector.NullDictionaryWithWhitespace().TrimDictionaryKeys();
            set => selector = value;
        }

        // See https://tools.ietf.org/html/rfc1123
        [YamlDotNet.Serialization.YamlIgnore]
        public bool SelectorValid => Selector == null || Selector.All(l => ResourceValidation.LabelKeyRegex.IsMatch(l.Key) && l.Value.Length <= ResourceValidation.MaxValueLength);

        public string LoadBalancerIP
        {
            get => loadBalancerIp.GetTrimmedOrNullField();
            set => loadBalancerIp = value;
        }

        public string ClusterIP
        {
            get => clusterIp.GetTrimmedOrNullField();
            set => clusterIp = value;
        }

        public IEnumerable<ServicePort> Ports
        {
            // Lazy: each enumeration runs FixNodePort again on the stored port objects.
            get => ports.NullCollectionWithNull()?.Select(FixNodePort);
            set => ports = value;
        }

        /// <summary>
        /// The comparison ignores case, so ClusterIP or clusterip clears NodePort, while a null
        /// Type keeps it. The assignment changes the stored ServicePort itself.
        /// </summary>
        ServicePort FixNodePort(ServicePort port) => port.Tee(p => p.NodePort = Type?.ToLowerInvariant() != "clusterip" ? p.NodePort : null);

    }
}
