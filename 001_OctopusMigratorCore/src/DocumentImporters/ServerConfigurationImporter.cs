/*
 * Imports server configuration documents, pairing source and destination by document id and
 * treating them as owned by no space.
 */
using Nevermore;
using Octopus.Core.Model.Server;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class ServerConfigurationImporter : ConventionBasedImporter<ServerConfiguration>
    {
        public ServerConfigurationImporter(IDocumentValidator<ServerConfiguration> validator)
            : base(validator)
        { }

        /// <summary>
        /// Both keys rest on the document id: the destination key is its id, and the source key is
        /// the source id under its source space.
        /// </summary>
        public override string GetKeyForDestination(IRelationalTransaction transaction, ServerConfiguration destination)
        {
            return destination.Id;
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            return new KeyAndOwner
            {
                Key = new IdentityKey(source.SourceSpaceId, source.SourceId),
                OwnerId = null // Not being used.
            };
        }
    }
}
