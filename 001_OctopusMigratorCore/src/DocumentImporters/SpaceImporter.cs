/*
 * Imports spaces matched by id and carries over their logo. Convert remaps any explicit logo
 * attachment key through the identity map. Without one, it looks for an attachment imported under
 * the conventional path for that space and, if the map knows it, links it as a JPEG logo.
 */
using Octopus.Core.Model.Spaces;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class SpaceImporter : ConventionBasedImporter<Space>
    {
        public SpaceImporter(IDocumentValidator<Space> validator) : base(validator)
        {
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            return new KeyAndOwner()
            {
                Key = new IdentityKey(source.SourceSpaceId, source.SourceId),
                OwnerId = null
            };
        }

        /// <summary>
        /// Matched by id, as the source key is the source id.
        /// </summary>
        public override string GetKeyForDestination(Nevermore.IRelationalTransaction transaction, Space destination)
        {
            return destination.Id;
        }

        protected override Space Convert(ImportedDocument source, ImportContext context, string id, Space existing)
        {
            var space = base.Convert(source, context, id, existing);
            if (space.LogoAttachmentKey != null)
            {
                space.LogoAttachmentKey = context.IdentityMap.Remap(source.SourceSpaceId, space.LogoAttachmentKey);
            }
            else
            {
                // Example: source id "Spaces-1" gives "attachments/spaces-1/logo". Only the source
                // id is lowercased; the prefix and suffix are fixed.
                var attachmentId = "attachments/" + source.SourceId.ToLowerInvariant() + "/logo";
                space.LogoAttachmentKey = context.IdentityMap.RemapOptional(source.SourceSpaceId, attachmentId);

                // The MIME type is set only when that attachment was found and is otherwise left
                // as converted.
                if (space.LogoAttachmentKey != null)
                {
                    space.LogoAttachmentMimeType = "image/jpeg";
                }
            }

            return space;
        }
    }
}
