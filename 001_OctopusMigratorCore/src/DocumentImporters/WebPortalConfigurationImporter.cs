/*
 * Imports web portal configuration documents using the base conventions. The source key is the
 * source id within its source space with no owner, and the destination key is the document Id.
 * Convert adds nothing beyond the base conversion.
 */
using FluentValidation;
using Octopus.Core.WebPortal;
using Octopus.Migrator.Core.ImportProcess;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class WebPortalConfigurationImporter : ConventionBasedImporter<WebPortalConfiguration>
    {
        public WebPortalConfigurationImporter(IValidator<WebPortalConfiguration> validator) : base(validator)
        {
        }

        public override string GetKeyForDestination(Nevermore.IRelationalTransaction transaction, WebPortalConfiguration destination) => destination.Id;

        /// <summary>
        /// No owner is set, so this document is keyed only by its own source id and space.
        /// </summary>
        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context) => new KeyAndOwner { Key = new IdentityKey(source.SourceSpaceId, source.SourceId), OwnerId = null  };

        protected override WebPortalConfiguration Convert(ImportedDocument source, ImportContext context, string destinationId, WebPortalConfiguration existing)
        {
            var destination = base.Convert(source, context, destinationId, existing);
            return destination;
        }
    }
}
