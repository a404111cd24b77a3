/*
 * Bundles the state that one import run hands to importers and to the identity map: the export
 * server's metadata, the identity map, the database transaction, the backup document source and
 * the settings copied from ImporterConfiguration. Each field is readonly and set once in the
 * constructor. Result starts as an empty ImportResult that collects errors and explanations during
 * the run, such as those added by MatchImportedDocument.
 */
using Nevermore;
using Octopus.Migrator.Core.ExportProcess;

namespace Octopus.Migrator.Core.ImportProcess
{
    public class ImportContext
    {
        public readonly ServerMetadata ExportServerMetadata;
        public readonly IIdentityMap IdentityMap;
        public readonly ImportResult Result;
        public readonly IRelationalTransaction Transaction;
        public readonly ImportCommitBehavior ImportCommitBehavior;
        public readonly ExistingDocumentAction ExistingDocumentAction;
        public readonly IImportedDocumentSource Backup;
        public readonly System.DateTimeOffset Oldest;

        public ImportContext(ImporterConfiguration configuration, IRelationalTransaction transaction, IImportedDocumentSource backup, IIdentityMap identityMap, ServerMetadata exportServerMetadata)
        {
            ExportServerMetadata = exportServerMetadata;
            Transaction = transaction;
            ImportCommitBehavior = configuration.CommitBehavior;
            ExistingDocumentAction = configuration.ExistingDocumentAction;
            Oldest = configuration.Oldest;
            Backup = backup;
            IdentityMap = identityMap;
            Result = new ImportResult();
        }
    }
}
