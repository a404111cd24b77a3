/*
 * Holds the settings for an export limited to chosen project groups or projects. These are the
 * names to include, how releases are selected, and which kinds of data to leave out, on top of the
 * base exporter's directory, encryption, serializer, task log, cleanup and script settings. Every
 * field is readonly and set once in the constructor. The constructor throws on combinations it
 * rejects, and ToString lists the settings as lines of text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Octopus.Core.Security.MasterKey;
using Octopus.CoreUtilities.Extensions;
using Octopus.Versioning;

namespace Octopus.Migrator.Core.ExportProcess
{
    public class PartialExporterConfiguration : ExporterConfiguration
    {
        /// <summary>
        /// Never null after construction, because a null input becomes an empty array.
        /// </summary>
        public readonly string[] ProjectGroupNames;
        public readonly string[] ProjectNames;
        /// <summary>
        /// Stored exactly as given; inside this class it is only printed by ToString.
        /// </summary>
        public readonly string ReleaseExpression;
        /// <summary>
        /// How releases are chosen; it must be None whenever IgnoreHistory is true.
        /// </summary>
        public readonly ReleaseRangeKind ReleaseRange;
        public readonly IVersion MinReleaseVersionToExport;
        public readonly IVersion MaxReleaseVersionToExport;
        public readonly bool IgnoreHistory;
        public readonly bool IgnoreDeployments;
        public readonly bool IgnoreTenants;
        public readonly bool IgnoreCertificates;
        public readonly bool IgnoreMachines;

        public PartialExporterConfiguration(string directory,
                                            IMasterKeyEncryption encryption,
                                            JsonSerializerSettings jsonSerializerSettings,
                                            IEnumerable<string> projectGroupNames,
                                            IEnumerable<string> projectNames,
                                            string releaseExpression,
                                            ReleaseRangeKind releaseRange,
                                            IVersion minReleaseVersionToExport,
                                            IVersion maxReleaseVersionToExport,
                                            bool ignoreHistory,
                                            bool ignoreDeployments,
                                            bool ignoreTenants,
                                            bool ignoreCertificates,
                                            bool ignoreMachines,
                                            bool includeTaskLogs,
                                            bool cleanDirectory,
                                            InlineScriptBehaviour inlineScriptHandling) :
            base(directory, encryption, jsonSerializerSettings, includeTaskLogs, cleanDirectory, inlineScriptHandling)
        {
            // Turning null into an empty array lets the length checks below and Any() in ToString
            // run without null checks.
            ProjectGroupNames = projectGroupNames?.ToArray() ?? new string[0];
            ProjectNames = projectNames?.ToArray() ?? new string[0];
            ReleaseExpression = releaseExpression;
            ReleaseRange = releaseRange;
            MinReleaseVersionToExport = minReleaseVersionToExport;
            MaxReleaseVersionToExport = maxReleaseVersionToExport;
            IgnoreHistory = ignoreHistory;
            IgnoreDeployments = ignoreDeployments;
            IgnoreTenants = ignoreTenants;
            IgnoreCertificates = ignoreCertificates;
            IgnoreMachines = ignoreMachines;

            // At least one project or project group name is required; if both lists are empty,
            // construction throws.
            if (ProjectNames.Length == 0 && ProjectGroupNames.Length == 0)
            {
                throw new Exception("We should never end up with no project groups nor projects to export.");
            }

            // For example, ignoreHistory true with ReleaseRangeKind.All throws, while
            // ignoreHistory true with None passes.
            if (ignoreHistory && releaseRange != ReleaseRangeKind.None)
            {
                throw new Exception("We should never end up with a conflict between ignoring history and the ReleaseRangeKind. When ignoring history we should have ReleaseRangeKind.None.");
            }
        }

        /// <summary>
        /// True only when neither history nor deployments are ignored; if either flag is set,
        /// deployments and their children are skipped.
        /// </summary>
        public bool ShouldExportDeploymentsAndChildren()
        {
            return !IgnoreHistory && !IgnoreDeployments;
        }

        /// <summary>
        /// The project group and project lines appear only when their lists are not empty. The
        /// release and flag lines always appear, followed by the base class text.
        /// </summary>
        public override string ToString()
        {
            var value = new StringBuilder();
            if (ProjectGroupNames.Any())
                value.AppendLine("Project Groups: " + ProjectGroupNames.ToSingleQuotedCommaSeperated());
            if (ProjectNames.Any())
                value.AppendLine("Projects: " + ProjectNames.ToSingleQuotedCommaSeperated());

            value.AppendLine("Releases: " + ReleaseExpression);
            value.AppendLine($"Ignore History: {IgnoreHistory}");
            value.AppendLine($"Ignore Deployments: {IgnoreDeployments}");
            value.AppendLine($"Ignore Tenants: {IgnoreTenants}");
            value.AppendLine($"Ignore Certificates: {IgnoreCertificates}");
            value.AppendLine($"Ignore Machines: {IgnoreMachines}");

            value.AppendLine(base.ToString());
            return value.ToString();
        }

        /// <summary>
        /// Release selection modes. None is the only value the constructor accepts when history is
        /// ignored.
        /// </summary>
        public enum ReleaseRangeKind
        {
            All,
            BetweenMinAndMaxVersion,
            SpecificVersion,
            None
        }
    }
}
