using Octopus.Core.Model.Users;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class ScopedUserRoleImporter : ConventionBasedImporter<ScopedUserRole>
    {
        public ScopedUserRoleImporter(IDocumentValidator<ScopedUserRole> validator) : base(validator)
        {
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            return new KeyAndOwner
            {
                Key = new IdentityKey(source.SourceSpaceId, source.SourceId),
                OwnerId = null // Users are Space indpendant
            };
        }

        /// <summary>
        /// Matched by id, as the source key is the source id.
        /// </summary>
        public override string GetKeyForDestination(Nevermore.IRelationalTransaction transaction, ScopedUserRole destination)
        {
            return destination.Id;
        }

        protected override ScopedUserRole Convert(ImportedDocument source, ImportContext context, string destinationId, ScopedUserRole existing)
        {
            var sourceSpaceId = source.SourceSpaceId;
            var doc = base.Convert(source, context, destinationId, existing);

            // Space manager team ids are per space, so they are rebuilt for the destination space
            // instead of being remapped.
            if (doc.TeamId.StartsWith(Team.SpaceManagersTeamIdPrefix))
            {
                // As we create a default space manager team per space, we will probably
                // be associating this with a space that had no space managers. We re-target
                // it at the current destination's manager team.
                doc.TeamId = Team.SpaceManagersTeamIdFor(context.IdentityMap.Remap(null, sourceSpaceId));
            }
            else
            {
                doc.TeamId = context.IdentityMap.Remap(sourceSpaceId, doc.TeamId);
            }

            doc.UserRoleId = context.IdentityMap.Remap(sourceSpaceId, doc.UserRoleId);
            context.IdentityMap.RemapOptional(sourceSpaceId, doc.ProjectGroupIds);
            context.IdentityMap.RemapOptional(sourceSpaceId, doc.ProjectIds);
            context.IdentityMap.RemapOptional(sourceSpaceId, doc.EnvironmentIds);
            context.IdentityMap.RemapOptional(sourceSpaceId, doc.TenantIds);

            // An existing role keeps its team, role and scopes; the imported values are discarded
            // after remapping.
            if (existing != null)
            {
                doc.TeamId = existing.TeamId;
                doc.UserRoleId = existing.UserRoleId;
                doc.ProjectGroupIds.ReplaceAll(existing.ProjectGroupIds);
                doc.ProjectIds.ReplaceAll(existing.ProjectIds);
                doc.EnvironmentIds.ReplaceAll(existing.EnvironmentIds);
                doc.TenantIds.ReplaceAll(existing.TenantIds);
            }
            return doc;
        }
    }
}
