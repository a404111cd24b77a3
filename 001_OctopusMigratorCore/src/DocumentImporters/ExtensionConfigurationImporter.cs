/*
 * Imports extension configuration documents keyed by their own id, scoped to the source space on
 * the source side and with no owner. The constructor sets ForceOverwrite, which no other importer
 * here sets.
 */
using Octopus.Core.Model.Extensions;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class ExtensionConfigurationImporter : ConventionBasedImporter<ExtensionConfiguration>
    {
        public ExtensionConfigurationImporter(IDocumentValidator<ExtensionConfiguration> validator) : base(validator)
        {
            // Set once at construction, so it applies to every extension configuration this
            // importer handles.
            ForceOverwrite = true;
        }

        public override string GetKeyForDestination(Nevermore.IRelationalTransaction transaction, ExtensionConfiguration destination)
        {
            return destination.Id;
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            return new KeyAndOwner
            {
                Key = new IdentityKey(source.SourceSpaceId, source.SourceId),
                OwnerId = null
            };
        }
    }
}
