/*
 * Turns three lists of form rows (node affinity, pod affinity and pod anti-affinity) into
 * Kubernetes affinity objects. Each row is routed by its Type: rows whose Type is exactly
 * "Preferred" become weighted preferred terms, rows whose Type is exactly "Required" become
 * required terms, and rows with any other Type are dropped. The NodeAffinity, PodAffinity and
 * PodAntiAffinity getters rebuild their objects from the current Ui lists on every access. Each
 * returns null when the built object reports no values. HasValues calls those getters in turn, so
 * its answer reflects the lists at the moment it is called.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Kubernetes.TypeConverters;
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.Deployment
{
    public class Affinity : IHasValue
    {
        /// <summary>
        /// These are compared with == (ordinal and case-sensitive), so a row with Type "preferred"
        /// matches neither and yields no term.
        /// </summary>
        private string PreferredType = "Preferred";
        private string RequiredType = "Required";

        /// <summary>
        /// The same NodeAffinityUi list feeds both halves. A NodeSelector is always built for the
        /// required half, even when its term list is null, so whether the result becomes null rests
        /// on NodeAffinity.HasValues.
        /// </summary>
        public NodeAffinity NodeAffinity => new NodeAffinity
        {
            PreferredDuringSchedulingIgnoredDuringExecution = PreferredSchedulingTermFromPodAffinityUi(NodeAffinityUi),
            RequiredDuringSchedulingIgnoredDuringExecution = new NodeSelector
            {
                NodeSelectorTerms = NodeSelectorPodAffinityUi(NodeAffinityUi)
            }
        }.Map(n =>
        {
            // An affinity with no values becomes null, so the property yields null in place of an
            // empty object.
            if (!n.HasValues())
                return null;
            return n;
        });

        /// <summary>
        /// Pod affinity and pod anti-affinity use the same two converters and differ only in which
        /// Ui list they read.
        /// </summary>
        public PodAffinity PodAffinity => new PodAffinity
        {
            PreferredDuringSchedulingIgnoredDuringExecution = WeightedPodAffinityTermFromPodAffinityUi(PodAffinityUi),
            RequiredDuringSchedulingIgnoredDuringExecution = PodAffinityTermFromPodAffinityUi(PodAffinityUi)
        }.Map(n =>
        {
            if (!n.HasValues())
                return null;
            return n;
        });

        public PodAntiAffinity PodAntiAffinity => new PodAntiAffinity
        {
            PreferredDuringSchedulingIgnoredDuringExecution = WeightedPodAffinityTermFromPodAffinityUi(PodAntiAffinityUi),
            RequiredDuringSchedulingIgnoredDuringExecution = PodAffinityTermFromPodAffinityUi(PodAntiAffinityUi)
        }.Map(n =>
        {
            if (!n.HasValues())
                return null;
            return n;
        });

        /// <summary>
        /// Checks PodAffinity, then PodAntiAffinity, then NodeAffinity, and returns true at the
        /// first one that has values. Each check rebuilds its object from the Ui lists, and a null
        /// property counts as having no values.
        /// </summary>
        public bool HasValues()
        {
            if (PodAffinity?.HasValues() ?? false)
                return true;
            if (PodAntiAffinity?.HasValues() ?? false)
                return true;
            if (NodeAffinity?.HasValues() ?? false)
                return true;
            return false;
        }

        /// <summary>
        /// These are input rows only; YamlIgnore keeps them out of YAML serialization, and the
        /// derived affinity properties carry their content instead.
        /// </summary>
        [YamlIgnore]
        public IEnumerable<PodAffinityUi> PodAffinityUi { get; set; }

        [YamlIgnore]
        public IEnumerable<PodAffinityUi> PodAntiAffinityUi { get; set; }

        [YamlIgnore]
        public IEnumerable<PodAffinityUi> NodeAffinityUi { get; set; }

        /// <summary>
        /// Builds one required node selector term per "Required" row. Each term's match expressions
        /// join InMatch with ExistMatchCleaned through Union, which drops entries that compare
        /// equal. Each entry's Key becomes the requirement key and its Value becomes the operator.
        /// A null list returns null; otherwise the result is a deferred query that is re-run on
        /// each enumeration.
        /// </summary>
        private IEnumerable<NodeSelectorTerm> NodeSelectorPodAffinityUi(
            IEnumerable<PodAffinityUi> podAffinityUi)
        {
            if (podAffinityUi == null)
                return null;
            return podAffinityUi
                .Where(i => i.Type == RequiredType)
                .Select(i =>
                    new NodeSelectorTerm
                    {
                        MatchExpressions =
                            i.InMatch.Union(i.ExistMatchCleaned).Select(l => new NodeSelectorRequirement
                            {
                                Key = l.Key,
                                Operator = l.Value,
                                Values = l.Option?
                                    .Split(',')
                                    .NullTrimmedCollectionWithWhitespace()
                                    ?.Map(s => new StringList(s))
                            })
                    });
        }

        /// <summary>
        /// Uses the same mapping as the required node terms, but for "Preferred" rows. Each term is
        /// wrapped as the Preference of a PreferredSchedulingTerm, carrying the row's Weight
        /// string.
        /// </summary>
        private IEnumerable<PreferredSchedulingTerm> PreferredSchedulingTermFromPodAffinityUi(
            IEnumerable<PodAffinityUi> podAffinityUi)
        {
            if (podAffinityUi == null)
                return null;
            return podAffinityUi
                .Where(i => i.Type == PreferredType)
                .Select(i =>
                    new PreferredSchedulingTerm
                    {
                        Weight = i.Weight,
                        Preference = new NodeSelectorTerm
                        {
                            MatchExpressions =
                                i.InMatch.Union(i.ExistMatchCleaned).Select(l => new NodeSelectorRequirement
                                {
                                    Key = l.Key,
                                    Operator = l.Value,
                                    Values = l.Option?
                                        .Split(',')
                                        .NullTrimmedCollectionWithWhitespace()
                                        ?.Map(s => new StringList(s))
                                })
                        }
                    });
        }

        /// <summary>
        /// Builds preferred pod (anti-)affinity terms from "Preferred" rows. Each term carries the
        /// row's Weight, its TopologyKey, its comma-split NamespaceList, and a label selector built
        /// from the same InMatch/ExistMatchCleaned union.
        /// </summary>
        private IEnumerable<WeightedPodAffinityTerm> WeightedPodAffinityTermFromPodAffinityUi(
            IEnumerable<PodAffinityUi> podAffinityUi)
        {
            if (podAffinityUi == null)
                return null;
            return podAffinityUi
                .Where(i => i.Type == PreferredType)
                .Select(i =>
                    new WeightedPodAffinityTerm
                    {
                        Weight = i.Weight,
                        PodAffinityTerm = new PodAffinityTerm
                        {
                            Namespaces = i.NamespaceList?.Split(',').NullTrimmedCollectionWithWhitespace(),
                            TopologyKey = i.TopologyKey,
                            LabelSelector = new LabelSelector
                            {
                                MatchExpressions =
                                    i.InMatch.Union(i.ExistMatchCleaned).Select(l => new LabelSelectorRequirement
                                    {
                                        Key = l.Key,
                                        Operator = l.Value,
                                        Values = l.Option?.Split(',')
                                            .NullTrimmedCollectionWithWhitespace()
                                            ?.Map(s => new StringList(s))
                                    })
                            }
                        }
                    });
        }

        /// <summary>
        /// Required counterpart of WeightedPodAffinityTermFromPodAffinityUi: it builds the same
        /// term shape from "Required" rows, with no weight.
        /// </summary>
        private IEnumerable<PodAffinityTerm> PodAffinityTermFromPodAffinityUi(
            IEnumerable<PodAffinityUi> podAffinityUi)
        {
            if (podAffinityUi == null)
                return null;
            return podAffinityUi
                .Where(i => i.Type == RequiredType)
                .Select(i =>
                    new PodAffinityTerm
                    {
                        Namespaces = i.NamespaceList?.Split(',').NullTrimmedCollectionWithWhitespace(),
                        TopologyKey = i.TopologyKey,
                        LabelSelector = new LabelSelector
                        {
                            MatchExpressions =
                                i.InMatch.Union(i.ExistMatchCleaned).Select(l => new LabelSelectorRequirement
                                {
                                    Key = l.Key,
                                    Operator = l.Value,
                                    Values = l.Option?.Split(',')
                                        .NullTrimmedCollectionWithWhitespace()
                                        ?.Map(s => new StringList(s))
                                })
                        }
                    });
        }
    }
}
