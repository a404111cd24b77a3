/*
 * Holds the capability names to add and drop. Both getters pass the stored list through
 * NullCollectionWithWhitespace, and HasValues returns true when either cleaned list has at least
 * one entry.
 */
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Kubernetes.Resources.Deployment
{
    public class Capabilities : IHasValue
    {
        private IEnumerable<string> add;

        private IEnumerable<string> drop;

        public IEnumerable<string> Add
        {
            get => add.NullCollectionWithWhitespace();
            set => add = value;
        }

        public IEnumerable<string> Drop
        {
            get => drop.NullCollectionWithWhitespace();
            set => drop = value;
        }

        public bool HasValues()
        {
            if ((Add?.Count() ?? 0) != 0)
                return true;
            if ((Drop?.Count() ?? 0) != 0)
                return true;
            return false;
        }
    }
}
