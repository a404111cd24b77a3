/*
 * Holds one affinity form row: its Type, Weight, TopologyKey and comma-separated NamespaceList as
 * raw strings, plus In and Exists match lists whose getters pass the stored list through
 * EmptyNullEnumerable. Affinity reads InMatch together with ExistMatchCleaned.
 */
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Kubernetes.Resources.Deployment
{
    public class PodAffinityUi
    {
        public string Type { get; set; }
        public string Weight { get; set; }
        public string TopologyKey { get; set; }
        public string NamespaceList { get; set; }
        private IEnumerable<KeyValueOption> inMatch;
        private IEnumerable<KeyValueOption> existsMatch;

        public IEnumerable<KeyValueOption> InMatch
        {
            get => inMatch.EmptyNullEnumerable();
            set => inMatch = value;
        }

        public IEnumerable<KeyValueOption> ExistMatch
        {
            get => existsMatch.EmptyNullEnumerable();
            set => existsMatch = value;
        }

        /// <summary>
        /// Projects each Exists entry to a new KeyValueOption carrying only Key and Value, so
        /// Option is not copied; the setter writes the same field as ExistMatch.
        /// </summary>
        public IEnumerable<KeyValueOption> ExistMatchCleaned
        {
            get => ExistMatch.Select(i => new KeyValueOption {Key = i.Key, Value = i.Value});
            set => existsMatch = value;
        }
    }
}
