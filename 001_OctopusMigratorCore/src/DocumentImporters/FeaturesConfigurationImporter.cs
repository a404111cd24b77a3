/*
 * Imports features configuration documents with the same key scheme as extension configurations:
 * the document id on both sides, scoped to the source space, and no owner. Unlike that importer,
 * it leaves ForceOverwrite unset.
 */
using Octopus.Core.Model.Features;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class FeaturesConfigurationImporter : ConventionBasedImporter<FeaturesConfiguration>
    {
        public FeaturesConfigurationImporter(IDocumentValidator<FeaturesConfiguration> validator) : base(validator)
        {
        }

        public override string GetKeyForDestination(Nevermore.IRelationalTransaction transaction, FeaturesConfiguration destination)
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
