/*
 * Imports teams and remaps member user ids to destination ids. When the team already exists, its
 * current member ids are appended after the remap, so members added only in the destination are
 * kept.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class TeamImporter : ConventionBasedImporter<Team>
    {
        public TeamImporter(IDocumentValidator<Team> validator)
            : base(validator)
        {
        }

        protected override Team Convert(ImportedDocument source, ImportContext context, string destinationId, Team existing)
        {
            var team = base.Convert(source, context, destinationId, existing);
            context.IdentityMap.Remap(source.SourceSpaceId, team.MemberUserIds);

            if (existing != null)
                team.MemberUserIds.AddRange(existing.MemberUserIds);

            return team;
        }
    }
}
