/*
 * Imports tenants and remaps their logo, project-environment connections and tags to destination
 * ids. An explicit logo attachment key is remapped; otherwise a conventional attachment path is
 * tried and marked as JPEG when found. Connections to projects the identity map cannot resolve are
 * dropped. When the tenant already exists, connections to destination-only projects are carried
 * over from it.
 */
using System.Linq;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class TenantImporter : ConventionBasedImporter<Tenant>
    {
        public TenantImporter(IDocumentValidator<Tenant> validator) : base(validator)
        {
        }

        protected override Tenant Convert(ImportedDocument source, ImportContext context, string destinationId, Tenant existing)
        {
            var sourceSpaceId = source.SourceSpaceId;
            var destination = base.Convert(source, context, destinationId, existing);

            RemapLogo(source, context, destination);
            RemapConnectedProjectsAndEnvironments(context, sourceSpaceId, destination, existing);
            RemapTags(context, sourceSpaceId, destination);

            return destination;
        }

        static void RemapLogo(ImportedDocument source, ImportContext context, Tenant destination)
        {
            if (destination.LogoAttachmentKey != null)
            {
                destination.LogoAttachmentKey = context.IdentityMap.Remap(source.SourceSpaceId, destination.LogoAttachmentKey);
            }
            else
            {
                // Example: tenant source id "Tenants-3" gives "attachments/tenants-3/logo".
                var attachmentId = "attachments/" + source.SourceId.ToLowerInvariant() + "/logo";
                destination.LogoAttachmentKey = context.IdentityMap.RemapOptional(source.SourceSpaceId, attachmentId);

                if (destination.LogoAttachmentKey != null)
                {
                    destination.LogoAttachmentMimeType = "image/jpeg";
                }
            }
        }

        static void RemapConnectedProjectsAndEnvironments(ImportContext context, string sourceSpaceId, Tenant destination, Tenant existing)
        {
            // Example: {Projects-1: envs A, Projects-2: envs B}, where only Projects-1 maps (to
            // Projects-10), gives {Projects-10: envs A}. The key is swapped for the destination
            // project id, and the connection's environment collection is kept as the value.
            destination.ProjectEnvironments =
                destination.ProjectEnvironments.Where(connection => context.IdentityMap.RemapOptional(sourceSpaceId, connection.Key) != null)
                    .Select(connection =>
                    {
                        context.IdentityMap.RemapOptional(sourceSpaceId, connection.Value);
                        return new
                        {
                            DestinationProjectId = context.IdentityMap.RemapOptional(sourceSpaceId, connection.Key),
                            DestinationEnvironmentIds = connection.Value
                        };
                    })
                    .ToDictionary(x => x.DestinationProjectId, x => x.DestinationEnvironmentIds);

            if (existing != null)
            {
                // A connection is carried over only if the source does not know its project and
                // that project is not already a key after the remap, so Add never meets a
                // duplicate key.
                foreach (var connection in existing.ProjectEnvironments)
                {
                    var projectId = connection.Key;
                    var existsInSourceAlready = context.IdentityMap.ExistsInSource(projectId);
                    var projectIdExistsInDestination = destination.ProjectEnvironments.ContainsKey(projectId);
                    if (!existsInSourceAlready && !projectIdExistsInDestination)
                    {
                        // Found a connection where the project is not in the source doc and we don't already have it, preserve it
                        destination.ProjectEnvironments.Add(projectId, existing.ProjectEnvironments[projectId]);
                    }
                }
            }
        }

        static void RemapTags(ImportContext context, string sourceSpaceId, Tenant destination)
        {
            // Tags go through RemapOptional, as the connection keys do, while the explicit logo
            // key uses Remap.
            context.IdentityMap.RemapOptional(sourceSpaceId, destination.TenantTags);
        }
    }
}
