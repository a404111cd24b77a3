/*
 * Supplies import input. It parses single JSON documents, streams documents, attachments and raw
 * task-log lines, and builds task-log splitters and converters bound to an import context.
 */
using System.Collections.Generic;
using Octopus.Migrator.Core.ImportProcess.TaskLogs;

namespace Octopus.Migrator.Core.ImportProcess
{
    public interface IImportedDocumentSource
    {
        ImportedDocument CreateDocument(string json);
        IEnumerable<ImportedDocument> ReadDocuments();
        IEnumerable<ImportedAttachment> ReadAttachments();

        IEnumerable<string> GetTaskLogLines();

        ITaskLogFileSplitter GetTaskLogFileSplitter(ImportContext context);

        ITaskLogFormatConverter GetTaskLogFormatConverter(ImportContext context);
    }
}
