/*
 * Imports users and leaves those already in the destination untouched. A new user with a blank or
 * whitespace-only display name takes its username as the display name.
 */
using System;
using Octopus.Core.Model.Users;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class UserImporter : ConventionBasedImporter<User>
    {
        public UserImporter(IDocumentValidator<User> validator) : base(validator)
        {
        }

        protected override User Convert(ImportedDocument source, ImportContext context, string destinationId, User existing)
        {
            // On a re-import the existing user is returned unchanged.
            if (existing != null) return existing;
            var user = base.Convert(source, context, destinationId, null);
            if (string.IsNullOrWhiteSpace(user.DisplayName)) user.DisplayName = user.Username;
            return user;
        }
    }
}
