/*
 * Imports action template versions. Source and destination documents are matched by a key built
 * from name and version instead of by id. After the base conversion, the community template id,
 * the latest template id and the logo attachment key are mapped. The logo handling matches the
 * action template importer.
 */
using System;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class ActionTemplateVersionImporter : ConventionBasedImporter<ActionTemplateVersion>
    {
        public ActionTemplateVersionImporter(IDocumentValidator<ActionTemplateVersion> validator) : base(validator)
        {
        }

        protected override ActionTemplateVersion Convert(ImportedDocument source, ImportContext context, string destinationId, ActionTemplateVersion existing)
        {
            var actionTemplateVersion = base.Convert(source, context, destinationId, existing);
            actionTemplateVersion.CommunityActionTemplateId = context.IdentityMap.RemapOptional(source.SourceSpaceId, actionTemplateVersion.CommunityActionTemplateId);
            actionTemplateVersion.LatestActionTemplateId = context.IdentityMap.Remap(source.SourceSpaceId, actionTemplateVersion.LatestActionTemplateId);

            // An existing logo key goes through Remap. Otherwise a key is built from the
            // lowercased source id and looked up with RemapOptional, and image/jpeg is set only
            // when that lookup gives a key.
            if (actionTemplateVersion.LogoAttachmentKey != null)
            {
                actionTemplateVersion.LogoAttachmentKey = context.IdentityMap.Remap(source.SourceSpaceId, actionTemplateVersion.LogoAttachmentKey);
            }
            else
            {
                // A script module may or may not have a logo
                var potentialAttachmentKey = "attachments/" + source.SourceId.ToLowerInvariant() + "/logo";
                actionTemplateVersion.LogoAttachmentKey = context.IdentityMap.RemapOptional(source.SourceSpaceId, potentialAttachmentKey);
                if (actionTemplateVersion.LogoAttachmentKey != null)
                {
                    actionTemplateVersion.LogoAttachmentMimeType = "image/jpeg";
                }
            }

            return actionTemplateVersion;
        }

        /// <summary>
        /// The source side pairs the exporting space id with the name/version key and sets no
        /// owner.
        /// </summary>
        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            var version = source.As<ActionTemplateVersion>();
            var key = MakeKey(version);
            return new KeyAndOwner { Key = new IdentityKey(source.SourceSpaceId, key), OwnerId = null };
        }

        public override string GetKeyForDestination(IRelationalTransaction transaction, ActionTemplateVersion destination)
        {
            return MakeKey(destination);
        }

        /// <summary>
        /// Joins name and version with an underscore and uppercases the result, so name "Deploy"
        /// with version "3" gives "DEPLOY_3" whatever the original case. Both the source and
        /// destination keys come from this method, so they match.
        /// </summary>
        private string MakeKey(ActionTemplateVersion version)
        {
            return $"{version.Name}_{version.Version}".ToUpperInvariant();
        }
    }
}
