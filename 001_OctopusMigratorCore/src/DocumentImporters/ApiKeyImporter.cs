/*
 * Imports API keys, matching them by their source id. A key that already exists at the destination
 * is returned unchanged. A new key gets its user id mapped at system level, not in a space.
 */
using FluentValidation;
using Nevermore;
using Octopus.Core.Model.Users;
using Octopus.Migrator.Core.ImportProcess;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class ApiKeyImporter : ConventionBasedImporter<ApiKey>
    {
        public ApiKeyImporter(IValidator<ApiKey> validator)
            : base(validator)
        {
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            return new KeyAndOwner {Key = new IdentityKey(source.SourceSpaceId, source.SourceId), OwnerId = null};
        }

        public override string GetKeyForDestination(IRelationalTransaction transaction, ApiKey destination)
        {
            // Uses the destination document id, which pairs with the raw source id used on the
            // source side.
            return destination.Id;
        }

        protected override ApiKey Convert(ImportedDocument source, ImportContext context, string destinationId, ApiKey existing)
        {
            if (existing != null)
                return existing;

            var apiKey =  base.Convert(source, context, destinationId, null);
            apiKey.UserId = context.IdentityMap.Remap(SystemLevel, apiKey.UserId);
            return apiKey;
        }
    }
}
