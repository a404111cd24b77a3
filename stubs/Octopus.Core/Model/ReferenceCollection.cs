// Stand-in of the server core: the set of document ids a document refers to (namespace Nevermore.Contracts, where the part finds it).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nevermore.Contracts
{
    /// <summary>
    /// A set of ids that ignores case. In JSON it is a plain array of strings; document properties
    /// of this type are get-only and filled on deserialization.
    /// </summary>
    public class ReferenceCollection : HashSet<string>
    {
        public ReferenceCollection() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public ReferenceCollection(IEnumerable<string> ids) : base(ids, StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>Replaces the content with the given ids (read in full first, so they may come from this set).</summary>
        public void ReplaceAll(IEnumerable<string> ids)
        {
            var items = ids.ToList();
            Clear();
            UnionWith(items);
        }

        public override string ToString()
        {
            return string.Join(", ", this);
        }
    }
}
