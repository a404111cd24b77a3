/*
 * Imports project channels, identifying each by its name within its destination project and
 * rewriting its project, lifecycle and tenant-tag references into destination IDs.
 */
namespace Octopus.Migrator.Core.DocumentImporters
{
    using FluentValidation;
    using Octopus.Core.Model.Projects;
    using Octopus.Core.Validation;
    using Octopus.Migrator.Core.ImportProcess;

    public class ChannelImporter : ConventionBasedImporter<Channel>
    {
        public ChannelImporter(IValidator<Channel> validator)
            : base(validator)
        {
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            var channel = source.As<Channel>();

            // The project ID is remapped first so this key matches the one GetKeyForDestination
            // builds from a stored channel. For example, a channel "Default" whose project maps to
            // Projects-5 gives "Channel_Projects-5_Default" on both sides.
            var naturalKey = MakeKey(channel.Name, context.IdentityMap.Remap(source.SourceSpaceId, channel.ProjectId));
            return new KeyAndOwner
            {
                Key = new IdentityKey(source.SourceSpaceId, naturalKey),
                OwnerId = null
            };
        }

        public override string GetKeyForDestination(Nevermore.IRelationalTransaction transaction, Channel destination)
        {
            return MakeKey(destination.Name, destination.ProjectId);
        }

        private string MakeKey(string channelName, string projectId)
        {
            // Unlike the base name key, this is not upper-cased. Because it includes the project
            // ID, identical channel names in different projects get different keys.
            return "Channel_" + projectId + "_" + channelName;
        }

        protected override Channel Convert(ImportedDocument source, ImportContext context, string destinationId, Channel existing)
        {
            var converted = base.Convert(source, context, destinationId, existing);

            converted.ProjectId = context.IdentityMap.Remap(source.SourceSpaceId, converted.ProjectId);
            // ProjectId and LifecycleId go through Remap, while tenant tags use RemapOptional.
            converted.LifecycleId = context.IdentityMap.Remap(source.SourceSpaceId, converted.LifecycleId);

            context.IdentityMap.RemapOptional(source.SourceSpaceId, converted.TenantTags);

            return converted;
        }
    }
}
