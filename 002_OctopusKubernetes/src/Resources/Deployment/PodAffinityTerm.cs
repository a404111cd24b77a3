/*
 * Describes one pod affinity term: a label selector, a trimmed namespace list and a topology key
 * trimmed to null when blank.
 */
using System.Collections.Generic;
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.Deployment
{
    public class PodAffinityTerm : IHasValue // RequiredDuringScheduling or PreferredDuringScheduling for pod affinity
    {
        IEnumerable<string> namespaces;
        string topologyKey;

        public LabelSelector LabelSelector { get; set; }

        public IEnumerable<string> Namespaces {
            get => namespaces.NullTrimmedCollectionWithWhitespace();
            set => namespaces = value;
        }

        public string TopologyKey { get => topologyKey.GetTrimmedOrNullField(); set => topologyKey = value; }


        /// <summary>
        /// Only the label selector decides emptiness. A term with namespaces or a topology key but
        /// no selector values reports false.
        /// </summary>
        public bool HasValues()
        {
            return LabelSelector?.HasValues() ?? false;
        }
    }
}
