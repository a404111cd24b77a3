/*
 * Tallies import outcomes in a summary tree, keyed by replace status with an optional type and
 * detail. It also collects a capped list of error messages and a set of explanations without
 * duplicates. Each Increment and With call swaps the summary field for the node its call returns,
 * under a lock on the instance, while CountOf and the ToString methods read whatever node is
 * current. Combine joins two results into a new one, so partial results can be merged into a
 * total.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Octopus.Migrator.Core.Util;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.ImportProcess
{
    public class ImportResult : IEquatable<ImportResult>, IMigratorResult<ImportResult>
    {
        /// <summary>
        /// Reassigned from the return value of every Increment and With call, so that returned node
        /// must always be kept.
        /// </summary>
        SummaryNode<string> currentSummary;
        List<string> errors;
        /// <summary>
        /// A set, so adding the same explanation twice keeps a single copy.
        /// </summary>
        HashSet<string> explanations;

        public ImportResult()
        {
            Duration = TimeSpan.Zero;
            currentSummary = new SummaryNode<string>(0);
            errors = new List<string>();
            explanations = new HashSet<string>();
        }

        public IEnumerable<string> Errors
        {
            get { return errors; }
        }

        public IEnumerable<string> Explanations
        {
            get { return explanations; }
        }

        public bool Committed { get; set; }

        public TimeSpan Duration { get; set; }

        public void Increment(ReplaceStatus status)
        {
            // The lock keeps concurrent increments from overwriting each other's reassignment of
            // the summary field.
            lock (this)
                currentSummary = currentSummary.Increment(status.Description);
        }

        public void Increment(ReplaceStatus status, string type)
        {
            lock (this)
                currentSummary = currentSummary.Increment(status.Description, type);
        }

        public void Increment(ReplaceStatus status, string type, string detail)
        {
            lock (this)
                currentSummary = currentSummary.Increment(status.Description, type, detail);
        }

        internal int CountOf(ReplaceStatus replaceStatus)
        {
            return currentSummary.CountOf(replaceStatus.Description);
        }

        internal int CountOf(ReplaceStatus replaceStatus, string type)
        {
            return currentSummary.CountOf(replaceStatus.Description, type);
        }

        public override string ToString()
        {
            return currentSummary.ToString();
        }

        internal string ToStringRecursive(int skip, int limit, int indent)
        {
            return currentSummary.ToStringRecursive(skip, limit, indent);
        }

        internal ImportResult With(int count, ReplaceStatus replaceStatus)
        {
            // Returns the same instance, so calls can be chained.
            lock (this)
                currentSummary = currentSummary.With(count, replaceStatus.Description);
            return this;
        }

        internal ImportResult With(int count, ReplaceStatus replaceStatus, string type)
        {
            lock (this)
                currentSummary = currentSummary.With(count, replaceStatus.Description, type);
            return this;
        }

        public bool Equals(ImportResult other)
        {
            return currentSummary.Equals(other.currentSummary);
        }

        /// <summary>
        /// Keeps at most 99 messages and then appends one "..." marker, so the list stops at 100
        /// entries. For example, the 99th error brings the count to 99, the next call adds "...",
        /// and every later call does nothing.
        /// </summary>
        internal void AddError(string error)
        {
            if (errors.Count < 99)
            {
                errors.Add(error);
                return;
            }
            if (errors.Count == 99)
                errors.Add("...");
        }

        internal void AddExplanation(string explanation)
        {
            explanations.Add(explanation);
        }

        public bool IsEquivalentTo(ImportResult other)
        {
            return currentSummary.IsEquivalentTo(other.currentSummary);
        }

        public ImportResult Combine(ImportResult other)
        {
            // Builds a new result and changes neither input. Errors are concatenated directly,
            // without the cap that AddError applies. Explanations are deduplicated, durations are
            // summed, and Committed is true only when both results were committed.
            lock (this)
                return new ImportResult
                {
                    currentSummary = currentSummary.Combine(other.currentSummary),
                    errors = errors.Concat(other.errors).ToList(),
                    explanations = new HashSet<string>(explanations.Concat(other.explanations)),
                    Duration = Duration + other.Duration,
                    Committed = Committed && other.Committed
                };
        }
    }
}
