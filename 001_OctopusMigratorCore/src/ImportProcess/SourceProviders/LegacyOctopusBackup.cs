/*
 * Reads a legacy backup file, opened as a System.IO.Packaging package, as an import source.
 * Documents and attachments come from the "Docs" and "Attachments" arrays of the encrypted,
 * gzipped smuggler.json part. Task log lines come from the encrypted, gzipped activity log part.
 * Each reader opens the package again, read-only with FileShare.Read, and decrypts and
 * decompresses from the start, so several readers can be open at once. Documents and attachments
 * are passed through Pipeline.Pipeline with four workers, each under a token linked to one master
 * source, which Dispose cancels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Security.MasterKey;
using Octopus.Diagnostics;
using Octopus.Migrator.Core.ImportProcess.TaskLogs;
using Octopus.Migrator.Core.Pipeline;
using Octopus.Shared;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.ImportProcess.SourceProviders
{
    public class LegacyOctopusBackup : IImportedDocumentSource, IDisposable
    {
        private readonly string filePath;
        private readonly ILogWithContext log = Log.Octopus();
        /// <summary>
        /// Public so code outside this class can decrypt and deserialize with the same key and
        /// settings.
        /// </summary>
        public readonly IMasterKeyEncryption encryption;
        public readonly JsonSerializer serializer;
        /// <summary>
        /// Set by ReadDocuments when a Lifecycle document passes through, and checked once all
        /// documents are read; it is never reset.
        /// </summary>
        private bool lifecycleSeen = false;
        private readonly CancellationTokenSource masterCancellationTokenSource = new CancellationTokenSource();

        public LegacyOctopusBackup(string filePath, IMasterKeyEncryption encryption, JsonSerializerSettings jsonSerializerSettings)
        {
            this.filePath = filePath;
            this.encryption = encryption;
            this.serializer = JsonSerializer.Create(jsonSerializerSettings);
        }

        /// <summary>
        /// Parses the string with default date handling, unlike the folder source; the top-level
        /// token must be an object.
        /// </summary>
        public ImportedDocument CreateDocument(string json)
        {
            return new ImportedDocument((JObject) JToken.Parse(json), serializer, encryption);
        }

        private IEnumerable<ImportedDocument> SourceDocs()
        {
            foreach (var doc in ReadArrayProperty("Docs"))
            {
                var importedDoc = new ImportedDocument(doc, serializer, encryption);

                // Ignore documents with no document type or which have been marked as deleted
                if (importedDoc.DocumentType == null || importedDoc.Deleted)
                    continue;

                yield return importedDoc;
            }
        }

        /// <summary>
        /// Because this is an iterator, the master key check runs on the first MoveNext, not when
        /// the method is called.
        /// </summary>
        public IEnumerable<ImportedDocument> ReadDocuments()
        {
            if (!ValidateMasterKey())
                throw new ControlledFailureException("The master key that you provided did not match the master key of the Octopus Server that created this backup. Please check the master key and try again. Note that the master key is not the Octopus Server thumbprint, nor your API key. You can learn more about your master key here: http://docs.example/SaveMyMasterKey");

            // Linked to the master source, so Dispose stops this pipeline as well.
            var cancelMasterCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(masterCancellationTokenSource.Token);

            const int numberOfWorkerThreads = 4;

            var pipeline = Pipeline.Pipeline.Start(SourceDocs(), numberOfWorkerThreads, cancelMasterCancellationToken.Token);
            foreach (var document in pipeline)
            {
                if (document.DocumentType == typeof(Lifecycle))
                    lifecycleSeen = true;

                yield return document;
            }

            // The check runs only after the caller has taken every document, so all of them are
            // handed on before this failure is thrown.
            if (!lifecycleSeen)
                throw new ControlledFailureException("This backup does not appear to be from an Octopus 2.6 server. Please upgrade the source server to the latest Octopus 2.6.x release, create a new backup, then import it.");
        }

        /// <summary>
        /// Returns false when the key-check part is missing, when its decrypted text differs from
        /// the expected phrase, or when reading the decrypted stream throws CryptographicException.
        /// An exception from ReadAsPlaintext itself is outside the try and propagates.
        /// </summary>
        private bool ValidateMasterKey()
        {
            using (var package = Package.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var keyCheckPartUri = new Uri("/masterkeycheck.txt", UriKind.Relative);

                if (!package.PartExists(keyCheckPartUri))
                    return false;

                var keyCheckPart = package.GetPart(keyCheckPartUri);

                using (var plaintextStream = encryption.ReadAsPlaintext(keyCheckPart.GetStream()))
                {
                    try
                    {
                        using (var streamReader = new StreamReader(plaintextStream, Encoding.UTF8))
                        {
                            const string expectedTestContents = "Works on my machine";

                            return streamReader.ReadToEnd() == expectedTestContents;
                        }
                    }
                    catch (System.Security.Cryptography.CryptographicException)
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike ReadDocuments, this does not check the master key first, and it starts the
        /// pipeline as soon as it is called.
        /// </summary>
        public IEnumerable<ImportedAttachment> ReadAttachments()
        {
            var cancelMasterCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(masterCancellationTokenSource.Token);

            const int numberOfWorkerThreads = 4;

            return Pipeline.Pipeline.Start(GetAttachments(), numberOfWorkerThreads, cancelMasterCancellationToken.Token);
        }

        private IEnumerable<ImportedAttachment> GetAttachments()
        {
            foreach (var att in ReadArrayProperty("Attachments"))
            {
                var key = att.Value<string>("Key");
                var data = att.Value<string>("Data");

                // Every legacy attachment gets a null space id; its stored text is decrypted to
                // bytes here.
                var attachment = new ImportedAttachment(encryption.ToDecryptedBytes(data), key, null);

                yield return attachment;
            }
        }

        /// <summary>
        /// Streams the JSON without loading it whole. For each top-level object, property names are
        /// compared case-sensitively. A property that does not match is skipped with Skip, which
        /// passes over its whole value unparsed. For a match, the reader steps onto the array and
        /// each element is read in turn until EndArray; elements that are not objects are dropped.
        /// For example, with {"Docs":[...],"Attachments":[{...}]} and "Attachments", the Docs array
        /// is skipped and each attachment object is yielded.
        /// </summary>
        private IEnumerable<JObject> ReadArrayProperty(string propertyName)
        {
            using (var package = Package.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var smuggler = package.GetPart(new Uri("/smuggler.json", UriKind.Relative));

                using (var encryptedStream = smuggler.GetStream())
                using (var plaintextStream = encryption.ReadAsPlaintext(encryptedStream))
                using (var gzip = new GZipStream(plaintextStream, CompressionMode.Decompress))
                using (var reader = new StreamReader(gzip))
                using (var json = new JsonTextReader(reader))
                {
                    while (json.Read())
                    {
                        if (json.TokenType != JsonToken.StartObject)
                            continue;

                        while (json.Read() && json.TokenType != JsonToken.EndObject)
                        {
                            if (json.TokenType == JsonToken.PropertyName && ((string) json.Value) == propertyName)
                            {
                                // Steps from the property name onto the array's opening token, so
                                // the loop below reads the elements.
                                json.Read();

                                while (json.Read() && json.TokenType != JsonToken.EndArray)
                                {
                                    var doc = JToken.ReadFrom(json) as JObject;
                                    if (doc == null)
                                        continue;

                                    yield return doc;
                                }
                            }

                            // After a matched array the reader sits on EndArray, and Skip does
                            // nothing there.
                            json.Skip();
                        }

                        json.Skip();
                    }
                }
            }
        }

        public IEnumerable<string> GetTaskLogLines()
        {
            using (var package = Package.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var logsPartUri = new Uri("/activitylogs_complete.xml", UriKind.Relative);

                // A backup with no activity log part yields no lines.
                if (!package.PartExists(logsPartUri))
                    yield break;

                var logsPart = package.GetPart(logsPartUri);

                using (var plaintextStream = encryption.ReadAsPlaintext(logsPart.GetStream()))
                using (var gzip = new GZipStream(plaintextStream, CompressionMode.Decompress))
                using (var reader = new StreamReader(gzip, Encoding.UTF8))
                {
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
        /// Legacy backups need the legacy splitter and converter, which match the format of this
        /// log part.
        /// </summary>
        public ITaskLogFileSplitter GetTaskLogFileSplitter(ImportContext context)
        {
            return new LegacyTaskLogFileSplitter(context);
        }

        public ITaskLogFormatConverter GetTaskLogFormatConverter(ImportContext context)
        {
            return new LegacyTaskLogFormatConverter(context);
        }

        /// <summary>
        /// Cancels the master source, and with it every linked token already given to a pipeline.
        /// </summary>
        public void Dispose()
        {
            masterCancellationTokenSource.Cancel();
        }
    }
}
