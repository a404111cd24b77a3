/*
 * Imports community step templates, pointing each template's logo at the destination copy of its
 * attachment.
 */
namespace Octopus.Migrator.Core.DocumentImporters
{
    using FluentValidation;
    using Octopus.Core.Model.Projects;
    using Octopus.Core.Validation;
    using Octopus.Migrator.Core.ImportProcess;

    public class CommunityActionTemplateImporter : ConventionBasedImporter<CommunityActionTemplate>
    {
        public CommunityActionTemplateImporter(IValidator<CommunityActionTemplate> validator) : base(validator)
        {
        }

        protected override CommunityActionTemplate Convert(ImportedDocument source, ImportContext context, string destinationId, CommunityActionTemplate existing)
        {
            var converted = base.Convert(source, context, destinationId, existing);

            if (converted.LogoAttachmentKey != null)
            {
                // An explicit key is remapped at SystemLevel rather than in the document's source
                // space.
                converted.LogoAttachmentKey = context.IdentityMap.Remap(SystemLevel, converted.LogoAttachmentKey);
            }
            else
            {
                // With no key recorded, a conventional path is tried: SourceId
                // "CommunityActionTemplates-12" gives
                // "attachments/communityactiontemplates-12/logo". A null result from RemapOptional
                // leaves the template without a logo, and only a found attachment gets the JPEG
                // MIME type.
                var potentialAttachmentKey = "attachments/" + source.SourceId.ToLowerInvariant() + "/logo";
                converted.LogoAttachmentKey = context.IdentityMap.RemapOptional(SystemLevel, potentialAttachmentKey);
                if (converted.LogoAttachmentKey != null)
                {
                    converted.LogoAttachmentMimeType = "image/jpeg";
                }
            }

            return converted;
        }
    }
}
