/*
 * Imports dashboard configurations, rewriting each one's user, environment, project and tenant-tag
 * references into destination IDs.
 */
namespace Octopus.Migrator.Core.DocumentImporters
{
    using System;
    using FluentValidation;
    using Octopus.Core.Model;
    using Octopus.Core.Model.Dashboards;
    using Octopus.Core.Validation;
    using Octopus.Migrator.Core.ImportProcess;

    public class DashboardConfigurationImporter : ConventionBasedImporter<DashboardConfiguration>
    {
        public DashboardConfigurationImporter(IValidator<DashboardConfiguration> validator) : base(validator)
        {
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            // Documents whose source ID starts with "DashboardConfiguration-" are keyed by that ID
            // instead of by name, so they never reach the base check for an empty name.
            if (source.SourceId.StartsWith("DashboardConfiguration-"))
            {
                return new KeyAndOwner
                {
                    Key = new IdentityKey(source.SourceSpaceId, source.SourceId),
                    OwnerId = null
                };
            }

            return base.GetKeyForSource(source, context);
        }

        protected override DashboardConfiguration Convert(ImportedDocument source, ImportContext context, string destinationId, DashboardConfiguration existing)
        {
            if (source.SourceId.StartsWith("DashboardConfiguration-"))
            {
                // These documents are never written. A null result makes an insert do nothing. An
                // update that was not already refused as SkippedNoOverwrite ends in the verbose
                // "Could not import" log.
                return null;
            }

            var converted = base.Convert(source, context, destinationId, existing);
            // UserId goes through Remap, while the list and tag references go through
            // RemapOptional.
            converted.UserId = context.IdentityMap.Remap(source.SourceSpaceId, converted.UserId);
            context.IdentityMap.RemapOptional(source.SourceSpaceId, converted.IncludedEnvironmentIds);
            context.IdentityMap.RemapOptional(source.SourceSpaceId, converted.IncludedProjectIds);
            context.IdentityMap.RemapOptional(source.SourceSpaceId, converted.TenantTags);
            return converted;
        }
    }
}
