/*
 * Holds the settings for an import run and builds the lookup from document type to importer. Each
 * importer is registered for its own type and for every subclass of that type defined in the same
 * assembly, unless another importer names that subclass explicitly. Optional settings get
 * defaults, and Oldest falls back to DateTimeOffset.MinValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Migrator.Core.DocumentImporters;

namespace Octopus.Migrator.Core.ImportProcess
{
    public class ImporterConfiguration
    {
        public IDictionary<System.Type, IImporter> Importers { get; }
        public ImportOrder ImportOrder { get; }
        public ImportCommitBehavior CommitBehavior { get; }
        public ExistingDocumentAction ExistingDocumentAction { get; }
        public DateTimeOffset Oldest { get; }
        public RawLogImportBehaviour RawLogImportBehaviour { get; }
        public readonly bool IncludeTaskLogs;

        public ImporterConfiguration(IEnumerable<IImporter> importers, ImportOrder importOrder,
            ImportCommitBehavior importCommitBehavior,
            ExistingDocumentAction existingDocumentAction, DateTimeOffset? oldest = null,
            RawLogImportBehaviour rawLogImportBehaviour = RawLogImportBehaviour.Default,
            bool importTaskLogs = false)
        {
            Importers = CreateImporterDictionary(importers);
            ImportOrder = importOrder;
            CommitBehavior = importCommitBehavior;
            ExistingDocumentAction = existingDocumentAction;
            Oldest = oldest ?? DateTimeOffset.MinValue;
            RawLogImportBehaviour = rawLogImportBehaviour;
            IncludeTaskLogs = importTaskLogs;
        }

        static IDictionary<System.Type, IImporter> CreateImporterDictionary(IEnumerable<IImporter> importers)
        {
            // ToDictionary throws if two importers report the same type.
            var explicitImporters = importers
                .ToDictionary(importer => importer.Type, importer => importer);

            // For example, an importer for Base also handles Derived when Derived is in the same
            // assembly and has no importer of its own. If two registered types both have Derived
            // as a subclass, the final ToDictionary throws.
            var subclassImporters = importers.SelectMany(importer =>
                GetSubclasses(importer.Type)
                    .Where(subclass => !explicitImporters.ContainsKey(subclass))
                    .Select(subclass =>new KeyValuePair<System.Type, IImporter>(subclass, importer)));


            return explicitImporters.Concat(subclassImporters).ToDictionary(i => i.Key, i => i.Value);
        }

        static IEnumerable<System.Type> GetSubclasses(System.Type t)
        {
            return t.Assembly.GetTypes().Where(type => type.IsSubclassOf(t));
        }
    }
}
