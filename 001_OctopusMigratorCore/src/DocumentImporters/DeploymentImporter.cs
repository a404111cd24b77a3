/*
 * Imports deployments by matching them within their source space on a key made of name and
 * creation time, dropping those older than the import's cutoff, and rewriting each reference of a
 * converted deployment to its destination id. Filter performs the age check. Convert builds on the
 * base conversion and returns null for a deployment whose required references were not imported.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.DocumentImporters
{
    /// <summary>
    /// Deployments are matched by name and creation time, not by id, since ids differ between
    /// servers. A deployment whose project, release or environment was not imported is skipped.
    /// </summary>
    public class DeploymentImporter : ConventionBasedImporter<Deployment>
    {
        public DeploymentImporter(IDocumentValidator<Deployment> validator) : base(validator)
        {
        }

        /// <summary>
        /// The owner is the project id as read from the source, before any remapping.
        /// </summary>
        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            var deployment = source.As<Deployment>();
            return new KeyAndOwner {Key = new IdentityKey(source.SourceSpaceId, MakeKey(deployment)), OwnerId = deployment.ProjectId};
        }

        public override string GetKeyForDestination(IRelationalTransaction transaction, Deployment destination)
        {
            return MakeKey(destination);
        }

        /// <summary>
        /// Example: the name "Deploy to Production" with UtcTicks 100 gives "Deploy to
        /// Production_100"; UtcTicks gives the same value for the same instant whatever offset was
        /// stored.
        /// </summary>
        static string MakeKey(Deployment deployment)
        {
            return deployment.Name + "_" + deployment.Created.UtcTicks;
        }

        public override bool Filter(ImportedDocument source, ImportContext context)
        {
            // With no cutoff Oldest is null, the lifted comparison is false and nothing is
            // skipped; each deployment that is skipped is counted as SkippedTooOld.
            if (context.Oldest > source.As<Deployment>().Created)
            {
                context.Result.Increment(ReplaceStatus.SkippedTooOld, "Deployment");
                return false;
            }
            return true;
        }

        protected override Deployment Convert(ImportedDocument source, ImportContext context, string destinationId, Deployment existing)
        {
            var deployment = base.Convert(source, context, destinationId, existing);
            // Kept so that a channel or tenant that was never set is not reported as missing.
            var oldChannelId = deployment.ChannelId;
            var oldTenantId = deployment.TenantId;

            // The check below treats a null id as a reference that was not imported.
            deployment.ProjectId = RemapOrLogWarning(context, deployment.ProjectId, source.SourceId, source.SourceSpaceId);
            deployment.ReleaseId = RemapOrLogWarning(context, deployment.ReleaseId, source.SourceId, source.SourceSpaceId);
            deployment.EnvironmentId = RemapOrLogWarning(context, deployment.EnvironmentId, source.SourceId, source.SourceSpaceId);
            deployment.ChannelId = RemapOrLogWarning(context, oldChannelId, source.SourceId, source.SourceSpaceId);
            deployment.TenantId = RemapOrLogWarning(context, oldTenantId, source.SourceId, source.SourceSpaceId);
            deployment.DeploymentProcessId = RemapOrLogWarning(context, deployment.DeploymentProcessId, source.SourceId, source.SourceSpaceId);
            deployment.ManifestVariableSetId = RemapOrLogWarning(context, deployment.ManifestVariableSetId, source.SourceId, source.SourceSpaceId);
            // The task may be older than the import's cutoff, so it is optional.
            deployment.TaskId = context.IdentityMap.RemapOptional(source.SourceSpaceId, deployment.TaskId);

            // Project, release and environment are always required; channel and tenant are
            // required only when the source deployment had one. Example: if the project and the
            // release are missing, the names "project" and "release" are joined by AndList into
            // the warning.
            var missing = new[]
            {
                new {failed = deployment.ProjectId == null, name = "project"},
                new {failed = deployment.ReleaseId == null, name = "release"},
                new {failed = deployment.EnvironmentId == null, name = "environment"},
                new {failed = deployment.ChannelId == null && oldChannelId != null, name = "channel"},
                new {failed = deployment.TenantId == null && oldTenantId != null, name = "tenant"}
            }.Where(x => x.failed).Select(x => x.name).ToArray();
            if (missing.Any())
            {
                Log.Warn("  Skipping " + source.SourceId + " because it is missing: " + missing.AndList());
                return null;
            }

            return deployment;
        }
    }
}
