/*
 * Keeps a tree of counts keyed by paths of keys, where each node's accumulator counts everything
 * recorded at or below it. Increment and With do not change the node they are called on. They
 * rebuild each node along the path and return a new root, so callers must keep the returned value.
 * CountOf walks a path back down. ToString prints the tree as indented, dot-padded lines. Equals,
 * IsEquivalentTo and Combine compare or merge two trees level by level.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Migrator.Core.ImportProcess
{
    public class SummaryNode<T> : IEquatable<SummaryNode<T>>
    {
        /// <summary>
        /// A node returned by Increment with no keys left shares this dictionary instance with the
        /// node it came from.
        /// </summary>
        readonly Dictionary<T, SummaryNode<T>> children;
        readonly int accumulator;

        public SummaryNode(int count = 0, Dictionary<T, SummaryNode<T>> children = null)
        {
            this.accumulator = count;
            this.children = children ?? new Dictionary<T, SummaryNode<T>>();
            // Column width that ToStringRecursive pads keys to; every node built here starts at
            // 50.
            PaddingWidth = 50;
        }

        public int PaddingWidth { get; set; }

        /// <summary>
        /// Adds one at each node along the path, creating missing children with zero, and returns
        /// the new root. The path ends when the keys run out or the next key is null. Example: on
        /// an empty root, Increment("a", "b") gives root 1, a 1, b 1; a further Increment("a")
        /// gives root 2, a 2, b still 1.
        /// </summary>
        public SummaryNode<T> Increment(IEnumerable<T> keys)
        {
            var key = keys.FirstOrDefault();
            if (key == null)
                return new SummaryNode<T>(accumulator + 1, children);

            SummaryNode<T> child;
            if (!this.children.TryGetValue(key, out child))
                child = new SummaryNode<T>(0);

            child = child.Increment(keys.Skip(1));

            // Builds a fresh child map with the updated child in place of the old one, leaving
            // this node's dictionary as it was.
            var newChildren = children.Where(c => !c.Key.Equals(key)).Concat(new[] { new KeyValuePair<T, SummaryNode<T>>(key, child) }).ToDictionary(k => k.Key, k => k.Value);

            return new SummaryNode<T>(accumulator + 1, newChildren);
        }

        public SummaryNode<T> Increment(params T[] keys)
        {
            return Increment(keys.AsEnumerable());
        }


        /// <summary>
        /// Adds or updates a Node that corresponds with the supplied tree of keys.
        /// </summary>
        /// <param name="count">The total count for all the child nodes</param>
        /// <param name="keys">The flat list of keys</param>
        public SummaryNode<T> With(int count, IEnumerable<T> keys)
        {
            // Sets count at the node the path ends on and adds count to every node above it.
            // Example: With(3, "a", "b") on an empty root gives root 3, a 3, b 3; then With(2,
            // "a", "c") gives root 5, a 5, c 2.
            var key = keys.FirstOrDefault();
            // At the end of the path a fresh node holding count replaces the old one, so any
            // children it had are dropped.
            if (key == null)
                return new SummaryNode<T>(count);

            SummaryNode<T> child;
            if (!this.children.TryGetValue(key, out child))
            {
                child = new SummaryNode<T>(0);
            }
            else
            {
                // A second With for the same full path throws, but passing through an existing
                // node on the way to a new key is allowed.
                if (keys.Count() == 1)
                    throw new Exception("Already have a With clause for '" + key + "'");
            }

            child = child.With(count, keys.Skip(1));

            var newChildren = children.Where(c => !c.Key.Equals(key)).Concat(new[] { new KeyValuePair<T, SummaryNode<T>>(key, child) }).ToDictionary(k => k.Key, k => k.Value);

            return new SummaryNode<T>(accumulator + count, newChildren);
        }


        /// <summary>
        /// Convenience version for With()
        /// </summary>
        public SummaryNode<T> With(int count, params T[] keys)
        {
            return With(count, keys.AsEnumerable());
        }


        /// <summary>
        /// Returns this node's accumulator for a null or empty path, and zero as soon as a key is
        /// missing.
        /// </summary>
        public int CountOf(IEnumerable<T> keys)
        {
            if (keys == null || !keys.Any()) return accumulator;

            SummaryNode<T> child;
            if (children.TryGetValue(keys.First(), out child))
                return child.CountOf(keys.Skip(1));
            return 0;
        }

        public int CountOf(params T[] keys)
        {
            return CountOf(keys.AsEnumerable());
        }

        public int CountOf(T key)
        {
            return CountOf(new T[] { key });
        }

        public override string ToString()
        {
            return ToStringRecursive(0);
        }

        public string ToStringRecursive(int skip, int limit = 100, int indent = 2)
        {
            if (limit == 0) return "";
            // Skip drops the top levels from the output while still walking into them. The limit
            // counts the levels written.
            if (skip > 0) return string.Join("", children.OrderBy(c => c.Key).Select(c => c.Value.ToStringRecursive(skip - 1, limit, indent + 2)));

            // Each child becomes one line: the indent, the key padded with dots to PaddingWidth
            // minus the indent, then its count. Its own children follow, indented two more spaces.
            // Children are sorted by key, and the root's own count is never printed.
            return string.Join("", children.OrderBy(c => c.Key).Select(c => new string(' ', indent) + c.Key.ToString().PadRight(PaddingWidth - indent, '.') + c.Value.accumulator + Environment.NewLine + c.Value.ToStringRecursive(skip - 1, limit - 1, indent + 2)));
        }

        public bool Equals(SummaryNode<T> other)
        {
            if (accumulator != other.accumulator)
                return false;

            if (children.Count != other.children.Count)
                return false;

            if (children.Count == 0)
                return true;

            return children.OrderBy(a => a.Key).Zip(other.children.OrderBy(a => a.Key), (a, b) => a.Key.Equals(b.Key) && a.Value.Equals(b.Value)).All(a => a);
        }

        /// <summary>
        /// Like Equals, but children with a zero count are ignored, unless the same key has a
        /// nonzero count on the other side. When either side has no nonzero children, only the
        /// accumulators decide.
        /// </summary>
        internal bool IsEquivalentTo(SummaryNode<T> other)
        {
            if (accumulator != other.accumulator)
                return false;

            // We only care about nodes that have at least 1 value (accumulator)
            var meaningfulChildren = children.Where(c => c.Value.accumulator != 0).ToList();
            var otherMeaningfulChildren = other.children.Where(c => c.Value.accumulator != 0).ToList();

            if (children.Any(childA => childA.Value.accumulator == 0 && otherMeaningfulChildren.Exists(child => child.Key.Equals(childA.Key)))
                || other.children.Any(childA => childA.Value.accumulator == 0 && meaningfulChildren.Exists(child => child.Key.Equals(childA.Key))))
            {
                return false;
            }

            if (meaningfulChildren.Any() && otherMeaningfulChildren.Any())
            {
                // different size
                if (meaningfulChildren.Count() != otherMeaningfulChildren.Count)
                    return false;

                // different items
                return meaningfulChildren.OrderBy(a => a.Key).Zip(otherMeaningfulChildren.OrderBy(a => a.Key), (a, b) => a.Key.Equals(b.Key) && a.Value.IsEquivalentTo(b.Value)).All(a => a);
            }

            return true;
        }

        /// <summary>
        /// Sums the counts of both trees at each matching path. A key found on only one side is
        /// copied by combining it with an empty node, so the result shares no nodes with either
        /// input.
        /// </summary>
        public SummaryNode<T> Combine(SummaryNode<T> other)
        {
            var newNode = new SummaryNode<T>(accumulator + other.accumulator);
            foreach (var child in children)
            {
                var otherChild = other.children.FirstOrDefault(c => c.Key.Equals(child.Key));
                // When other has no such key, FirstOrDefault yields a default pair whose Value is
                // null.
                newNode.children.Add(child.Key, otherChild.Value != null
                    ? child.Value.Combine(otherChild.Value)
                    : child.Value.Combine(new SummaryNode<T>(0)));
            }
            foreach (var otherChild in other.children.Where(oc => !children.ContainsKey(oc.Key)))
            {
                newNode.children.Add(otherChild.Key, otherChild.Value.Combine(new SummaryNode<T>(0)));
            }
            return newNode;
        }
    }
}
