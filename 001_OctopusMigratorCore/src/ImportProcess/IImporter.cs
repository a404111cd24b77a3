/*
 * The non-generic IImporter carries the per-document operations: type, filter, source key, import
 * and sub-document identities. The generic form adds the destination key, and `in T` lets an
 * importer of a base type serve derived types.
 */
using System;
using System.Collections.Generic;
using Nevermore.Contracts;

namespace Octopus.Migrator.Core.ImportProcess
{
    public interface IImporter
    {
        Type Type { get; }
        bool Filter(ImportedDocument source, ImportContext context);
        KeyAndOwner GetKeyForSource(ImportedDocument importedDocument, ImportContext context);
        void Import(ImportedDocument source, ImportContext context);
        IEnumerable<Identity> GetSubDocumentDestinationIdentities(Identity parentIdentity, ImportedDocument parentSourceDocument);
    }

    public interface IImporter<in T> : IImporter
    {
        string GetKeyForDestination(Nevermore.IRelationalTransaction transaction, T destinationDocument);
    }
}
