/*
 * Counts export outcomes in a tree keyed first by a replace status's description, then by an
 * optional key and sub-key. Each Increment and With call swaps the held summary node for the node
 * its call returns, under a lock on this instance. The With overloads return this same instance,
 * so calls can be chained. Counts, comparisons and text output all read the current node.
 */
using System;
using Octopus.Migrator.Core.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.ExportProcess
{
    public class ExportResult : IEquatable<ExportResult>, IMigratorResult<ExportResult>
    {
        /// <summary>
        /// Root of the count tree. It starts from a node built with 0 and is reassigned, never
        /// edited in place, on every update.
        /// </summary>
        SummaryNode<string> currentSummary = new SummaryNode<string>(0);

        public void Increment(ReplaceStatus replaceResult, string key)
        {
            // Reading currentSummary and storing the returned node must happen as one step;
            // without the lock, two threads could both build on the same node and one increment
            // would be lost.
            lock(this) {
                currentSummary = currentSummary.Increment(replaceResult.Description, key);
            }
        }

        public void Increment(ReplaceStatus replaceResult, string key, string subKey)
        {
            lock (this) {
                currentSummary = currentSummary.Increment(replaceResult.Description, key, subKey);
            }
        }

        public override string ToString()
        {
            return currentSummary.ToString();
        }

        internal string ToStringRecursive(int skip, int limit, int indent)
        {
            return currentSummary.ToStringRecursive(skip, limit, indent);
        }

        /// <summary>
        /// Returns this rather than a copy, so a chain like With(...).With(...) updates a single
        /// result.
        /// </summary>
        internal ExportResult With(int count, ReplaceStatus replaceStatus)
        {
            lock (this) {
                currentSummary = currentSummary.With(count, replaceStatus.Description);
            }            
            return this;
        }

        internal ExportResult With(int count, ReplaceStatus replaceStatus, string key)
        {
            lock (this) {
                currentSummary = currentSummary.With(count, replaceStatus.Description, key);
            }
            return this;
        }

        internal ExportResult With(int count, ReplaceStatus replaceStatus, string key, string subkey)
        {
            lock (this) {
                currentSummary = currentSummary.With(count, replaceStatus.Description, key, subkey);
            }
            return this;
        }

        public bool Equals(ExportResult other)
        {
            return currentSummary.Equals(other.currentSummary);
        }

        public bool IsEquivalentTo(ExportResult other)
        {
            return currentSummary.IsEquivalentTo(other.currentSummary);
        }

        /// <summary>
        /// Lookup goes by Description, so two statuses with the same description share one count.
        /// </summary>
        internal int CountOf(ReplaceStatus replaceStatus)
        {
            return currentSummary.CountOf(replaceStatus.Description);
        }

        internal int CountOf(ReplaceStatus replaceStatus, string type)
        {
            return currentSummary.CountOf(replaceStatus.Description, type);
        }
    }
}
