/*
 * Imports user roles through the base conversion and keeps an existing destination role's grants,
 * as described in the merge below. The constructor takes a FluentValidation IValidator instead of
 * the IDocumentValidator that the other importers here take.
 */
using FluentValidation;
using Octopus.Core.Model.Users;
using Octopus.Migrator.Core.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class UserRoleImporter : ConventionBasedImporter<UserRole>
    {
        public UserRoleImporter(IValidator<UserRole> validator) : base(validator)
        {
        }

        protected override UserRole Convert(ImportedDocument source, ImportContext context, string destinationId, UserRole existing)
        {
            // The existing role is passed to the base conversion as well; the grant merge then
            // happens only when that role exists.
            var destination = base.Convert(source, context, destinationId, existing);
            if (existing != null)
            {
                // If there is an existing document, merge its grants with
                // the destination grants to avoid overwriting existing grants.
                destination.GrantedSpacePermissions.AddRangeUnique(existing.GrantedSpacePermissions);
                destination.GrantedSystemPermissions.AddRangeUnique(existing.GrantedSystemPermissions);
            }
            return destination;
        }
    }
}
