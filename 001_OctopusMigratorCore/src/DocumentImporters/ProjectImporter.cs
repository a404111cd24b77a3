/*
 * Imports projects, rewriting their references to other imported documents into destination ids
 * and upgrading older shapes of the project document. Convert first lets the base conventions
 * build the project. It then remaps the lifecycle, group, variable set, deployment process and
 * library variable set ids under the source space. It also adds a default channel when none is
 * known, resolves the logo attachment key, and reads two legacy properties straight from the
 * source JSON. Database reads and writes go through the import context's transaction.
 */
using System;
using System.Linq;
using Nevermore;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class ProjectImporter : ConventionBasedImporter<Project>
    {
        public ProjectImporter(IDocumentValidator<Project> validator) : base(validator)
        {

        }

        protected override Project Convert(ImportedDocument source, ImportContext context, string destinationId, Project existing)
        {
            var doc = base.Convert(source, context, destinationId, existing);

            doc.LifecycleId = context.IdentityMap.Remap(source.SourceSpaceId, doc.LifecycleId);
            doc.ProjectGroupId = context.IdentityMap.Remap(source.SourceSpaceId, doc.ProjectGroupId);
            doc.VariableSetId = context.IdentityMap.Remap(source.SourceSpaceId, doc.VariableSetId);
            doc.DeploymentProcessId = context.IdentityMap.Remap(source.SourceSpaceId, doc.DeploymentProcessId);
            // Runs after the remaps above and receives the destination id, which it uses to count
            // channels already stored for this project.
            CreateDefaultChannelIfMissing(doc, context, destinationId);

            // A stored logo key is remapped like any other id. Otherwise a key is rebuilt from the
            // source id: for example, source id Projects-12 gives attachments/projects-12/logo.
            if (doc.LogoAttachmentKey != null)
            {
                doc.LogoAttachmentKey = context.IdentityMap.Remap(source.SourceSpaceId, doc.LogoAttachmentKey);
            }
            else
            {
                // 2018 projects didn't store the attachment key. Okay, so we guess from what we know about
                // how it was created.
                var key = $"attachments/{source.SourceId.ToLowerInvariant()}/logo";
                // RemapOptional gives null when the rebuilt key has no destination match, and then
                // the project is left without a logo.
                doc.LogoAttachmentKey = context.IdentityMap.RemapOptional(source.SourceSpaceId, key);
                if (doc.LogoAttachmentKey != null)
                {
                    // The MIME type is set only when a logo attachment was found this way, and it
                    // is fixed to image/jpeg.
                    doc.LogoAttachmentMimeType = "image/jpeg";                                          
                }
            }

            // Both legacy migrations read the raw source JSON, because the old property names are
            // not part of the current model.
            MigrateReleaseCreationStrategy(source, source.SourceSpaceId, context, doc);

            MigrateVersioningStrategy(source, doc);

            // The collection overload is called for its effect on the list itself, and nothing is
            // assigned.
            context.IdentityMap.Remap(source.SourceSpaceId, doc.IncludedLibraryVariableSetIds);

            return doc;
        }

        /// <summary>
        /// It's okay for users to start with no channels, but by the time we hit release creation we need one. So we add a default
        /// one to any project that doesn't have one.
        /// </summary>
        public void CreateDefaultChannelIfMissing(Project project, ImportContext context, string id)
        {
            // Any channel identity with a source id anywhere in the identity map, not only one for
            // this project, makes this return before any database query.
            var hasIdentifiedChannel = context.IdentityMap.Identities.Any(c => c.DocumentType.IsEquivalentTo(typeof(Channel)) && c.SourceId != null);
            if (hasIdentifiedChannel)
                return;

            // Counts channels already stored in the destination transaction for the project id
            // passed in.
            var numberOfChannels = context.Transaction.Query<Channel>().Where("[ProjectId] = @projectId").Parameter("projectID", id).Count();
            if (numberOfChannels > 0)
                return;

            // Built from the converted project's space and id and inserted through the same
            // transaction as the rest of the import.
            var defaultChannel = Channel.DefaultChannel(project.SpaceId, project.Id);
            context.Transaction.Insert(defaultChannel);
        }

        static void MigrateReleaseCreationStrategy(ImportedDocument source, string sourceSpaceId, ImportContext context, Project destination)
        {
            // The channel id is remapped only when it is set. A null or empty id, or a missing
            // strategy, is left alone.
            if (!string.IsNullOrEmpty(destination.ReleaseCreationStrategy?.ChannelId))
                destination.ReleaseCreationStrategy.ChannelId = context.IdentityMap.Remap(sourceSpaceId, destination.ReleaseCreationStrategy.ChannelId);

            // The legacy package step is carried over only for projects that create releases
            // automatically.
            if (!destination.AutoCreateRelease)
                return;

            // Upgrades the old ReleaseCreationPackageStepId property into a
            // DeploymentActionPackage. This happens only when the JSON has that property and the
            // converted strategy names no deployment action yet.
            var oldReleaseCreationStrategy = source.Json.GetValue("ReleaseCreationStrategy") as JObject;
            if (oldReleaseCreationStrategy != null &&
                oldReleaseCreationStrategy.TryGetValue("ReleaseCreationPackageStepId", out var oldReleaseCreationPackageStepId) &&
                (string.IsNullOrEmpty(destination.ReleaseCreationStrategy?.ReleaseCreationPackage?.DeploymentActionId)))
            {
                var upgradeWithOldProperty = oldReleaseCreationPackageStepId.ToObject<string>();
                // A null or empty step id from the old property is ignored.
                if (!string.IsNullOrEmpty(upgradeWithOldProperty))
                {
                    destination.ReleaseCreationStrategy.ReleaseCreationPackage = new DeploymentActionPackage(upgradeWithOldProperty, DeploymentActionPackageBackwardsCompatibility.MigratedPrimaryPackageKnownId);
                }
            }
        }

        static void MigrateVersioningStrategy(ImportedDocument source, Project destination)
        {
            // Unlike the release creation case, a non-empty legacy DonorPackageStepId replaces any
            // donor package the conversion produced.
            var oldVersioningStrategy = source.Json.GetValue("VersioningStrategy") as JObject;
            if (oldVersioningStrategy != null &&
                oldVersioningStrategy.TryGetValue("DonorPackageStepId", out var oldDonorPackageStepId))
            {
                var upgradeWithOldProperty = oldDonorPackageStepId.ToObject<string>();
                if (!string.IsNullOrEmpty(upgradeWithOldProperty))
                {
                    destination.VersioningStrategy.DonorPackage = new DeploymentActionPackage(upgradeWithOldProperty, DeploymentActionPackageBackwardsCompatibility.MigratedPrimaryPackageKnownId);
                }
            }
        }
    }
}
