/*
 * Reads a folder of exported files as an import source: documents from its JSON files, attachments
 * from its Attachments folder and task log lines from its TaskLogs folder. Every reader is a lazy
 * iterator, so files are opened only as the caller enumerates, and each file stays open until the
 * caller moves past its last item. The paths come from the injected file system, but the contents
 * are read straight from disk. Task log lines are handed on as written, and the current-format
 * splitter and converter returned here turn them into log files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Security.MasterKey;
using Octopus.Diagnostics;
using Octopus.Migrator.Core.ImportProcess.TaskLogs;
using Octopus.Migrator.Core.Pipeline;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Model;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.ImportProcess.SourceProviders
{
    public class ExportedFilesSourceProvider : IImportedDocumentSource
    {
        private readonly string directoryPath;
        private readonly IMasterKeyEncryption encryption;
        private readonly JsonSerializerSettings jsonSerializerSettings;
        private readonly IOctopusFileSystem fileSystem;
        private readonly ILogWithContext log = Log.Octopus();

        public ExportedFilesSourceProvider(string directoryPath, IMasterKeyEncryption encryption,
            IOctopusFileSystem fileSystem, JsonSerializerSettings jsonSerializerSettings)
        {
            this.directoryPath = directoryPath;
            this.encryption = encryption;
            this.fileSystem = fileSystem;
            this.jsonSerializerSettings = jsonSerializerSettings;
        }

        /// <summary>
        /// Parses one JSON string with the same date handling as ReadDocuments, so dates stay as
        /// written. The top-level token must be an object, or the cast throws InvalidCastException.
        /// </summary>
        public ImportedDocument CreateDocument(string json)
        {
            var serializer = JsonSerializer.Create(jsonSerializerSettings);

            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                return new ImportedDocument((JObject) JToken.ReadFrom(reader), serializer, encryption);
        }

        public IEnumerable<ImportedDocument> ReadDocuments()
        {
            // Searches every subfolder, so documents in nested folders are read too.
            var paths = fileSystem.EnumerateFilesRecursively(directoryPath, "*.json");

            // Made once per enumeration and shared by every document it yields.
            var serializer = JsonSerializer.Create(jsonSerializerSettings);
            foreach (var path in paths)
            {
                // Ignore the metadata.json file
                if (string.Equals(Path.GetFileName(path), "metadata.json", StringComparison.OrdinalIgnoreCase))
                    continue;

                log.TraceFormat("Processing {0}", path);

                // Strings that look like dates are kept as written. Parsed as dates they would be
                // written back in local time, changing string values and offsets, so a document
                // imported again would no longer equal the one stored.
                using (var file = File.OpenText(path))
                using (var reader = new JsonTextReader(file) { DateParseHandling = DateParseHandling.None })
                {
                    // Moves the reader onto the first token, so a file that holds an array, a bare
                    // value or nothing at all is skipped without error; ReadFrom then reads the
                    // whole object starting at that token.
                    reader.Read();
                    if (reader.TokenType != JsonToken.StartObject)
                        continue;

                    var doc = JToken.ReadFrom(reader) as JObject;
                    if (doc == null)
                        continue;

                    // The document is given its source path; one with no DocumentType is logged
                    // and dropped, not yielded.
                    var document = new ImportedDocument(doc, serializer, encryption).FromSourceFile(path);
                    if (document.DocumentType == null)
                        log.WarnFormat("DocumentType missing for {0}, sourceId={1}", path, document.SourceId);
                    else
                    {
                        log.TraceFormat("Found {0} {1} (in {2})", path, document.SourceId, document.SourceSpaceId);
                        yield return document;
                    }
                }
            }
        }

        public IEnumerable<ImportedAttachment> ReadAttachments()
        {
            var path = Path.Combine(directoryPath, "Attachments");
            // A missing Attachments folder yields no attachments rather than failing.
            if (!fileSystem.DirectoryExists(path))
                yield break;

            var paths = fileSystem.EnumerateFilesRecursively(path, "*.*");

            foreach (var filePath in paths)
            {
                log.TraceFormat("Processing {0}", filePath);

                // Each attachment is read into memory whole.
                var data = File.ReadAllBytes(filePath);
                // The key is the path below Attachments/, as a key holding "/" was written to
                // nested folders, e.g. "Spaces-1.attachments/projects-1/logo".
                var fileName = Path.GetRelativePath(path, filePath).Replace(Path.DirectorySeparatorChar, '/');

                string spaceId = null;

                // A leading space id is split off at the first dot. For example,
                // "Spaces-1.attachments/projects-1/logo" gives spaceId "Spaces-1" and key
                // "attachments/projects-1/logo". The remaining parts are joined again, so later
                // dots survive. A key with no dot, or whose first part does not start with
                // "Spaces-" (in any case), keeps a null space id.
                var components = fileName.Split('.');
                if (components.Length > 1 && components[0].StartsWith("Spaces-", StringComparison.OrdinalIgnoreCase))
                {
                    spaceId = components[0];
                    fileName = string.Join(".", components.Skip(1));
                }

                yield return new ImportedAttachment(data, fileName, spaceId);
            }
        }

        public IEnumerable<string> GetTaskLogLines()
        {
            var path = Path.Combine(directoryPath, "TaskLogs");
            // A missing TaskLogs folder yields no lines.
            if (!fileSystem.DirectoryExists(path))
                yield break;

            // Read recursively, like documents and attachments: the export copies the server's
            // log folder with its subfolders, and each line names its own task, whatever file it
            // is in.
            var filePaths = fileSystem.EnumerateFilesRecursively(path);

            foreach (var filePath in filePaths)
            {
                log.TraceFormat("Processing {0}", filePath);

                using (var reader = File.OpenText(filePath))
                {
                    // The counter restarts for each file, so the progress message counts lines
                    // within the current file.
                    var count = 0;
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        yield return line;

                        if (++count%10000 == 0)
                            log.VerboseFormat("Reading log line {0}", count);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new current-format splitter on each call.
        /// </summary>
        public ITaskLogFileSplitter GetTaskLogFileSplitter(ImportContext context)
        {
            return new TaskLogs.TaskLogFileSplitter(context);
        }

        /// <summary>
        /// Returns a new current-format converter on each call.
        /// </summary>
        public ITaskLogFormatConverter GetTaskLogFormatConverter(ImportContext context)
        {
            return new TaskLogs.TaskLogFormatConverter(context);
        }
    }
}
