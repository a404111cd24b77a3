/*
 * Builds an account through the convention-based base class, then maps the environment, tenant and
 * tenant tag ids it holds from the exporting space into destination ids using the import context's
 * identity map. When the destination already has the account, that existing object is updated in
 * place and returned. Existing ids that have no counterpart in the source are kept.
 */
using System.Linq;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class AccountImporter : ConventionBasedImporter<Account>
    {
        public AccountImporter(IDocumentValidator<Account> validator) : base(validator)
        {
        }

        protected override Account Convert(ImportedDocument source, ImportContext context, string destinationId, Account existing)
        {
            var exportingSpaceId = source.SourceSpaceId;
            var account = base.Convert(source, context, destinationId, existing);
            context.IdentityMap.RemapOptional(exportingSpaceId, account.EnvironmentIds);
            context.IdentityMap.RemapOptional(exportingSpaceId, account.TenantIds);
            context.IdentityMap.RemapOptional(exportingSpaceId, account.TenantTags);

            if (existing != null)
            {
                // Update existing but respect the exclusion logic
                var existingEnvironmentIdsNotImportedWhileExportingSpaceExists = existing.EnvironmentIds
                    .Where(environmentId => !context.IdentityMap.ExistsInSource(environmentId)).ToList();
                // The ids to keep must be read before ReplaceAll overwrites the list. For example,
                // if existing is [A, B], only A exists in the source, and the import maps to [C],
                // the result is [C, B].
                existing.EnvironmentIds.ReplaceAll(account.EnvironmentIds);
                existing.EnvironmentIds.AddRange(existingEnvironmentIdsNotImportedWhileExportingSpaceExists);

                var existingTenantIdsNotImportedWhileExportingSpaceExists = existing.TenantIds
                    .Where(tenantId => !context.IdentityMap.ExistsInSource(tenantId)).ToList();
                existing.TenantIds.ReplaceAll(account.TenantIds);
                existing.TenantIds.AddRange(existingTenantIdsNotImportedWhileExportingSpaceExists);
                
                return existing;
            }

            return account;
        }
    }
}
