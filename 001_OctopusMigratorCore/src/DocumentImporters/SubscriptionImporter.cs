/*
 * Imports event notification subscriptions and translates every referenced id from the source
 * space to the destination. Convert runs the base conversion, then remaps the email and webhook
 * team lists and the filter's users, projects, environments, tenants and tags. When the
 * subscription already exists in the destination, it appends entries from the existing copy that
 * the identity map does not know from the source. This keeps references added only in the
 * destination across a re-import.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class SubscriptionImporter : ConventionBasedImporter<Subscription>
    {
        public SubscriptionImporter(IDocumentValidator<Subscription> validator)
            : base(validator)
        {
        }

        protected override Subscription Convert(ImportedDocument source, ImportContext context, string destinationId, Subscription existing)
        {
            var sourceSpaceId = source.SourceSpaceId;
            var destination = base.Convert(source, context, destinationId, existing);

            RemapTeamMappings(context, sourceSpaceId, destination, existing);
            RemapFilterMappings(context, sourceSpaceId, destination, existing);

            return destination;
        }

        /// <summary>
        /// Remaps both team lists. existing is the destination copy passed to Convert and is null
        /// for a new subscription, in which case nothing is merged.
        /// </summary>
        static void RemapTeamMappings(ImportContext context, string sourceSpaceId, Subscription destination, Subscription existing)
        {
            context.IdentityMap.Remap(sourceSpaceId, destination.EventNotificationSubscription.EmailTeams);
            context.IdentityMap.Remap(sourceSpaceId, destination.EventNotificationSubscription.WebhookTeams);

            if (existing != null)
            {
                // Only ids for which ExistsInSource is false are appended. For example, if
                // existing holds Teams-1 and Teams-9 and only Teams-1 is known from the source,
                // just Teams-9 is added.
                var missingEmailTeams = existing.EventNotificationSubscription.EmailTeams.Where(teamId => !context.IdentityMap.ExistsInSource(teamId));
                destination.EventNotificationSubscription.EmailTeams.AddRange(missingEmailTeams);

                var missingWebhookTeams = existing.EventNotificationSubscription.WebhookTeams.Where(teamId => !context.IdentityMap.ExistsInSource(teamId));
                destination.EventNotificationSubscription.WebhookTeams.AddRange(missingWebhookTeams);
            }
        }

        /// <summary>
        /// Applies the same remap-then-merge rule as RemapTeamMappings to each of the five filter
        /// lists. Tags go through the identity map like the other ids.
        /// </summary>
        static void RemapFilterMappings(ImportContext context, string sourceSpaceId, Subscription destination, Subscription existing)
        {
            context.IdentityMap.Remap(sourceSpaceId, destination.EventNotificationSubscription.Filter.Users);
            context.IdentityMap.Remap(sourceSpaceId, destination.EventNotificationSubscription.Filter.Projects);
            context.IdentityMap.Remap(sourceSpaceId, destination.EventNotificationSubscription.Filter.Environments);
            context.IdentityMap.Remap(sourceSpaceId, destination.EventNotificationSubscription.Filter.Tenants);
            context.IdentityMap.Remap(sourceSpaceId, destination.EventNotificationSubscription.Filter.Tags);

            // The merge runs after all five lists are remapped, so the appended destination ids
            // are not themselves passed through the identity map.
            if (existing != null)
            {
                var missingUsers = existing.EventNotificationSubscription.Filter.Users.Where(userId => !context.IdentityMap.ExistsInSource(userId));
                destination.EventNotificationSubscription.Filter.Users.AddRange(missingUsers);

                var missingProjects = existing.EventNotificationSubscription.Filter.Projects.Where(projectId => !context.IdentityMap.ExistsInSource(projectId));
                destination.EventNotificationSubscription.Filter.Projects.AddRange(missingProjects);

                var missingEnvironments = existing.EventNotificationSubscription.Filter.Environments.Where(environmentId => !context.IdentityMap.ExistsInSource(environmentId));
                destination.EventNotificationSubscription.Filter.Environments.AddRange(missingEnvironments);

                var missingTenants = existing.EventNotificationSubscription.Filter.Tenants.Where(tenantId => !context.IdentityMap.ExistsInSource(tenantId));
                destination.EventNotificationSubscription.Filter.Tenants.AddRange(missingTenants);

                var missingTags = existing.EventNotificationSubscription.Filter.Tags.Where(tag => !context.IdentityMap.ExistsInSource(tag));
                destination.EventNotificationSubscription.Filter.Tags.AddRange(missingTags);
            }
        }
    }
}
