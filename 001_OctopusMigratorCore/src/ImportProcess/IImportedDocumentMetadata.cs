/*
 * Describes an imported document: its name, its type, and its source id and space.
 */
using System;

namespace Octopus.Migrator.Core.ImportProcess
{
    public interface IImportedDocumentMetadata
    {
        string Name { get; }

        Type DocumentType { get; }

        string SourceId { get; }

        string SourceSpaceId { get; }
    }
}
