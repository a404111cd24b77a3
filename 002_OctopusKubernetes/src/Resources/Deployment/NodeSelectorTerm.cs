/*
 * Holds one node selector term's match expressions. HasValues reads through the getter, so the
 * term is empty whenever NullCollectionWithNoValues returns null for the stored list.
 */
using System.Collections.Generic;
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.Deployment
{
    public class NodeSelectorTerm : IHasValue
    {
        IEnumerable<NodeSelectorRequirement> matchExpressions;
        public IEnumerable<NodeSelectorRequirement> MatchExpressions {
            get => matchExpressions.NullCollectionWithNoValues();
            set => matchExpressions = value;
        }


        public bool HasValues()
        {
            return MatchExpressions != null;
        }
    }
}
