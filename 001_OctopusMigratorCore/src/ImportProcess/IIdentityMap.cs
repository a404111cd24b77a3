using System;
using System.Collections.Generic;
using Nevermore.Contracts;

namespace Octopus.Migrator.Core.ImportProcess
{
    /// <summary>
    /// Maps source ids, qualified by source space, to destination ids; Remap is for required
    /// references, RemapOptional drops ones that cannot be resolved.
    /// </summary>
    public interface IIdentityMap
    {
        string Remap(string spaceId, string id);
        void Remap(string spaceId, ReferenceCollection ids);

        /// <summary>
        /// Remaps an optional ID.  If the hash of the source ID is in the map it will be mapped to the destination,
        /// otherwise it will be dropped.
        /// </summary>
        /// <param name="spaceId">The source space ID</param>
        /// <param name="id">The ID to remap</param>
        /// <returns>The remapped ID, or null if the source ID is not in the map</returns>
        string RemapOptional(string spaceId, string id);

        /// <summary>
        /// Remaps an optional set of IDs.  If the hash of the source ID is in the map it will be mapped to the destination,
        /// otherwise it will be dropped.
        /// </summary>
        /// <param name="spaceId">The source space ID</param>
        /// <param name="ids">The set of IDs to remap</param>
        /// <returns>The number of IDs that were removed from the collection</returns>
        int RemapOptional(string spaceId, ReferenceCollection ids);

        /// <summary>
        /// Returns a mapped id, otherwise keeps the given id as it is.
        /// </summary>
        string RemapOrCurrent(string spaceId, string id);
        void MapAttachment(string spaceId, string sourceId, Type type, string destinationId);
        Identity AddDestinationDocument<T>(IImporter<T> importer, T model) where T : IId;
        Identity MatchImportedDocument(ImportContext context, IImporter importer, ImportedDocument source, Func<string> allocator);

        IEnumerable<Identity> Identities { get; }
        void TranslateId(string prefix);
        Identity Lookup(ImportedDocument source);
        /// <summary>
        /// Takes a destination id and reports whether it came from the source import; used to tell
        /// imported data apart from data already in the destination.
        /// </summary>
        bool ExistsInSource(string destinationId);
    }
}
