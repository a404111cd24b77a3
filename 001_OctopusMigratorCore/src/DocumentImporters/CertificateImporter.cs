/*
 * Imports certificates and rewrites their environment, tenant and tenant-tag references into
 * destination IDs. A certificate is matched to its destination by ID, not by name. When the
 * certificate already exists, the stored object is kept and only its environment and tenant lists
 * are rebuilt, so scoping that exists only in the destination survives.
 */
namespace Octopus.Migrator.Core.DocumentImporters
{
    using FluentValidation;
    using Octopus.Core.Model;
    using System.Linq;
    using Octopus.Core.Validation;
    using Octopus.Migrator.Core.ImportProcess;
    using Octopus.Shared.Util;

    public class CertificateImporter : ConventionBasedImporter<Certificate>
    {
        public CertificateImporter(IValidator<Certificate> validator) : base(validator) { }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            return new KeyAndOwner
            {
                Key = new IdentityKey(source.SourceSpaceId, source.SourceId),
                OwnerId = null
            };
        }

        public override string GetKeyForDestination(Nevermore.IRelationalTransaction transaction, Certificate destination)
        {
            // The bare Id matches the SourceId used as the source key.
            return destination.Id;
        }

        protected override Certificate Convert(ImportedDocument source, ImportContext context, string destinationId, Certificate existing)
        {
            var converted = base.Convert(source, context, destinationId, existing);

            context.IdentityMap.RemapOptional(source.SourceSpaceId, converted.EnvironmentIds);
            context.IdentityMap.RemapOptional(source.SourceSpaceId, converted.TenantIds);
            context.IdentityMap.RemapOptional(source.SourceSpaceId, converted.TenantTags);

            if (existing != null)
            {
                // Example: stored [Environments-1, Environments-9], where only Environments-9
                // fails ExistsInSource, and converted [Environments-2] give [Environments-2,
                // Environments-9]. ToList copies the leftovers before ReplaceAll changes the list
                // they are read from.
                var environmentsNotInBackup = existing.EnvironmentIds.Where(environmentId => !context.IdentityMap.ExistsInSource(environmentId)).ToList();
                existing.EnvironmentIds.ReplaceAll(converted.EnvironmentIds);
                existing.EnvironmentIds.AddRange(environmentsNotInBackup);

                var tenantsNotInBackup = existing.TenantIds.Where(tenantId => !context.IdentityMap.ExistsInSource(tenantId)).ToList();
                existing.TenantIds.ReplaceAll(converted.TenantIds);
                existing.TenantIds.AddRange(tenantsNotInBackup);

                // Other fields of the converted copy, its tenant tags included, are not carried
                // onto the stored certificate.
                return existing;
            }

            return converted;
        }
    }
}
