/*
 * Converts the affinity sections of Kubernetes YAML into the rows Affinity keeps. The deserializer
 * calls the three setters, and each rebuilds its whole row list: required terms first as Required
 * rows with no weight, then preferred terms as Preferred rows with their weight. PodRows and
 * PodRow add a pod term's topology key, namespaces and match labels, while Row and Match build the
 * rows for both kinds. The getters return Affinity's own properties, not the rows just set.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Kubernetes.Resources;
using Octopus.Kubernetes.Resources.Deployment;
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Serialization
{
    /// <summary>
    /// Affinity read from YAML. Affinity builds its terms from the form's rows, so each YAML term
    /// becomes one row: its match expressions, and a pod term's match labels as "In" expressions.
    /// </summary>
    internal class AffinityDefinition : Affinity
    {
        const string Required = "Required";
        const string Preferred = "Preferred";

        [YamlMember(Alias = "nodeAffinity")]
        public NodeAffinity NodeAffinityDefinition
        {
            get => NodeAffinity;
            // A null value or a missing term list gives an empty row list. Node rows carry no
            // topology key or namespaces, and a term without match expressions gets a null
            // InMatch, because Row passes the null on.
            set => NodeAffinityUi =
                (value?.RequiredDuringSchedulingIgnoredDuringExecution?.NodeSelectorTerms ?? Enumerable.Empty<NodeSelectorTerm>())
                .Select(t => Row(Required, null, null, null, t.MatchExpressions?.Select(m => Match(m.Key, m.Operator, m.Values))))
                .Concat((value?.PreferredDuringSchedulingIgnoredDuringExecution ?? Enumerable.Empty<PreferredSchedulingTerm>())
                    .Select(p => Row(Preferred, p.Weight, null, null, p.Preference?.MatchExpressions?.Select(m => Match(m.Key, m.Operator, m.Values)))))
                .ToList();
        }

        [YamlMember(Alias = "podAffinity")]
        public PodAffinity PodAffinityDefinition
        {
            get => PodAffinity;
            set => PodAffinityUi = PodRows(value?.RequiredDuringSchedulingIgnoredDuringExecution, value?.PreferredDuringSchedulingIgnoredDuringExecution);
        }

        [YamlMember(Alias = "podAntiAffinity")]
        public PodAntiAffinity PodAntiAffinityDefinition
        {
            get => PodAntiAffinity;
            set => PodAntiAffinityUi = PodRows(value?.RequiredDuringSchedulingIgnoredDuringExecution, value?.PreferredDuringSchedulingIgnoredDuringExecution);
        }

        static List<PodAffinityUi> PodRows(IEnumerable<PodAffinityTerm> required, IEnumerable<WeightedPodAffinityTerm> preferred)
        {
            return (required ?? Enumerable.Empty<PodAffinityTerm>()).Select(t => PodRow(Required, null, t))
                .Concat((preferred ?? Enumerable.Empty<WeightedPodAffinityTerm>()).Select(w => PodRow(Preferred, w.Weight, w.PodAffinityTerm)))
                .ToList();
        }

        static PodAffinityUi PodRow(string type, string weight, PodAffinityTerm term)
        {
            var expressions = term?.LabelSelector?.MatchExpressions?.Select(m => Match(m.Key, m.Operator, m.Values)) ?? Enumerable.Empty<KeyValueOption>();
            // Labels follow the expressions as In matches: app: web gives Key "app", Value
            // ResourceValidation.InOperator and Option "web".
            var labels = term?.LabelSelector?.MatchLabels?.Select(l => Match(l.Key, ResourceValidation.InOperator, new[] { l.Value })) ?? Enumerable.Empty<KeyValueOption>();
            // Namespaces [a, b] give "a,b", and missing namespaces give null. A preferred entry
            // with no podAffinityTerm still gives a row with its type and weight, no topology key
            // and an empty InMatch list.
            return Row(type, weight, term?.TopologyKey, term?.Namespaces == null ? null : string.Join(",", term.Namespaces), expressions.Concat(labels));
        }

        static PodAffinityUi Row(string type, string weight, string topologyKey, string namespaces, IEnumerable<KeyValueOption> matches)
        {
            return new PodAffinityUi
            {
                Type = type,
                Weight = weight,
                TopologyKey = topologyKey,
                NamespaceList = namespaces,
                InMatch = matches?.ToList()
            };
        }

        static KeyValueOption Match(string key, string operatorValue, IEnumerable<string> values)
        {
            // The operator goes into Value and the values, joined with commas, into Option: zone
            // In [a, b] gives Key "zone", Value "In", Option "a,b". Null values give a null
            // Option.
            return new KeyValueOption { Key = key, Value = operatorValue, Option = values == null ? null : string.Join(",", values) };
        }
    }
}
