/*
 * Holds a weight string and a node selector preference. The term has values only when the
 * preference's own HasValues is true.
 */
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.Deployment
{
    public class PreferredSchedulingTerm : IHasValue
    {
        string weight;
        NodeSelectorTerm preference;

        public string Weight { get => weight.GetTrimmedOrNullField(); set => weight = value; }

        /// <summary>
        /// Uses IsVariableOrNumber with the range 1 to 100, not the Empty variant used for other
        /// numeric strings.
        /// </summary>
        [YamlIgnore]
        public bool WeightValid => Weight.IsVariableOrNumber(1, 100);

        public NodeSelectorTerm Preference { get => preference?.HasValues() ?? false ? preference : null; set => preference = value; }

        public bool HasValues()
        {
            return Preference != null;
        }
    }
}
