/*
 * Pairs a pod affinity term with a weight kept as a string. WeightValid accepts a variable or a
 * number checked against 1 and 100. HasValues looks only at the term, so a weight alone does not
 * count as a value.
 */
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.Deployment
{
    public class WeightedPodAffinityTerm : IHasValue
    {
        public PodAffinityTerm PodAffinityTerm { get; set; }

        private string weight;
        public string Weight
        {
            get => weight.GetTrimmedOrNullField();
            set => weight = value;
        }

        [YamlIgnore]
        public bool WeightValid => Weight.IsVariableOrNumber(1, 100);

        public bool HasValues()
        {
            return PodAffinityTerm?.HasValues() ?? false;
        }
    }
}
