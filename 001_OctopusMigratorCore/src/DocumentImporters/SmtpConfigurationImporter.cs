/*
 * Imports SMTP configuration documents by id. The source key is the source id within its source
 * space, and the destination key is the document's own Id. Neither side has an owner, and the base
 * conversion is used unchanged.
 */
using Nevermore;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class SmtpConfigurationImporter : ConventionBasedImporter<SmtpConfiguration>
    {
        public SmtpConfigurationImporter(IDocumentValidator<SmtpConfiguration> validator)
            : base(validator)
        {
        }

        public override string GetKeyForDestination(IRelationalTransaction transaction, SmtpConfiguration destination)
        {
            return destination.Id;
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            return new KeyAndOwner()
            {
                Key = new IdentityKey(source.SourceSpaceId, source.SourceId),
                OwnerId = null
            };
        }
    }
}
