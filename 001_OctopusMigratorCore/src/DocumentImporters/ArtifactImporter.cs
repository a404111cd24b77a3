/*
 * Imports artifacts, matching them by file name plus creation time, and maps their environment,
 * project, tenant and server task references. If a required reference cannot be resolved, the
 * artifact is skipped: a warning is logged, it is counted under missing dependencies, and null is
 * returned in place of a document.
 */
using System;
using System.Linq;
using FluentValidation;
using Nevermore;
using Octopus.Core.Model.ServerTasks;
using Octopus.Migrator.Core.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class ArtifactImporter : ConventionBasedImporter<Artifact>
    {
        public ArtifactImporter(IValidator<Artifact> validator)
            : base(validator)
        {
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            var key = MakeKey(source.As<Artifact>());
            return new KeyAndOwner {Key = new IdentityKey(source.SourceSpaceId, key), OwnerId = null};
        }

        public override string GetKeyForDestination(IRelationalTransaction transaction, Artifact destination)
        {
            return MakeKey(destination);
        }

        /// <summary>
        /// Joins the file name and the UTC tick count, e.g. "log.txt" plus its ticks gives
        /// "log.txt_&lt;ticks&gt;". Using UtcTicks means the same moment gives the same key
        /// whatever the time zone offset.
        /// </summary>
        static string MakeKey(Artifact artifact)
        {
            return artifact.Filename + "_" + artifact.Created.UtcTicks;
        }

        protected override Artifact Convert(ImportedDocument source, ImportContext context, string destinationId, Artifact existing)
        {
            var artifact = base.Convert(source, context, destinationId, existing);
            // The tenant id is saved before mapping because an artifact without a tenant is
            // allowed. Only a tenant that was set and then mapped to null counts as missing.
            // Project, environment and server task must always map.
            var oldTenantId = artifact.TenantId;

            artifact.EnvironmentId = RemapOrLogWarning(context, artifact.EnvironmentId, source.SourceId, source.SourceSpaceId);
            artifact.ProjectId = RemapOrLogWarning(context, artifact.ProjectId, source.SourceId, source.SourceSpaceId);
            artifact.TenantId = RemapOrLogWarning(context, oldTenantId, source.SourceId, source.SourceSpaceId);
            artifact.ServerTaskId = RemapOrLogWarning(context, artifact.ServerTaskId, source.SourceId, source.SourceSpaceId);

            var missing = new[]
            {
                new {failed = artifact.ProjectId == null, name = "project"},
                new {failed = artifact.EnvironmentId == null, name = "environment"},
                new {failed = artifact.TenantId == null && oldTenantId != null, name = "tenant"},
                new {failed = artifact.ServerTaskId == null, name = "server task"}
            }.Where(x => x.failed).Select(x => x.name).ToArray();
            // All missing names go into one warning. The result counter is incremented under the
            // artifact type name, and the artifact is dropped.
            if (missing.Any())
            {
                Log.Warn("  Skipping " + source.SourceId + " because it is missing: " + missing.AndList());
                context.Result.Increment(ReplaceStatus.MissingDependencies, nameof(Artifact));
                return null;
            }

            return artifact;
        }
    }
}
