/*
 * Wraps one exported JSON document, keeping it as a compact string and working out its CLR type,
 * source id, space id, name and deleted flag at construction. A document that carries an
 * "@metadata" object is resolved through a shared collection type map. Any other document must
 * carry a "$type" that the type binder can resolve, or construction fails. Callers later
 * deserialize the stored string into a model with the injected serializer, or decrypt single
 * fields with the source instance's master key encryption.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Octopus.Diagnostics;
using Octopus.Migrator.Core.Util;
using Octopus.Shared.Diagnostics;
using Log = Octopus.Shared.Diagnostics.Log;

namespace Octopus.Migrator.Core.ImportProcess
{
    public class ImportedDocument : IImportedDocumentMetadata
    {
        private readonly ILogWithContext log = Log.Octopus();

        /// <summary>
        /// Static, so one map is shared by every document.
        /// </summary>
        private static readonly CollectionTypeMap CollectionTypeMap = new CollectionTypeMap();
        private readonly string jsonString;
        readonly JsonSerializer serializer;
        private readonly IMasterKeyEncryption sourceMasterKeyEncryption;

        public ImportedDocument(JObject instance, JsonSerializer serializer, IMasterKeyEncryption sourceMasterKeyEncryption)
        {
            // Kept as a string rather than the JObject, so each read parses a fresh copy.
            jsonString = instance.ToString(Formatting.None);
            this.serializer = serializer;
            this.sourceMasterKeyEncryption = sourceMasterKeyEncryption;

            var metadata = instance.Value<JObject>("@metadata");
            if (metadata != null)
            {
                var raw_clr_type = metadata.Value<string>("Raven-Clr-Type");
                var raw_entity_name = metadata.Value<string>("Raven-Entity-Name");
                var raw_document_type = metadata.Value<string>("Type");
                if (raw_clr_type != null)
                {
                    // Only the segment after the last dot is looked up, so "A.B.Project" is looked
                    // up as "Project".
                    var clr_type = raw_clr_type.Split('.').Last();
                    DocumentType = CollectionTypeMap.GetType(clr_type);    
                }
                // Each later source is tried only when the earlier ones found no type. The CLR
                // type therefore wins over the entity name, which wins over "Type".
                if (DocumentType == null && raw_entity_name != null)
                {
                    DocumentType = CollectionTypeMap.GetType(raw_entity_name);    
                }
                if (DocumentType == null && raw_document_type != null)
                {
                    DocumentType = CollectionTypeMap.GetType(raw_document_type);
                }
                SourceId = metadata.Value<string>("@id") ?? instance.Value<string>("Id");
                Deleted = metadata.Value<bool>("Deleted");
                // An unmapped document is only logged, not rejected, and the listed entity names
                // and id prefixes are left out of the warning.
                if (DocumentType == null 
                    && raw_entity_name != "Interruptions"
                    && raw_entity_name != "BackupConfigurations" 
                    && raw_entity_name != "RetentionPolicies" 
                    && !SourceId.StartsWith("UniqueConstraints") 
                    && !SourceId.StartsWith("Raven")
                    && !SourceId.StartsWith("schemaversions-global"))
                {
                    log.Warn("Could not map type c:" + raw_clr_type + " r:" + raw_entity_name + " a:" + raw_document_type + " id:" + SourceId);
                }
            }
            else
            {
                // ReSharper disable once PossibleNullReferenceException
                var dollarType = instance.Value<string>("$type");
                string assemblyName;
                string typeName;
                ReflectionUtils.SplitFullyQualifiedTypeName(dollarType, out typeName, out assemblyName);

                // A null result raises ArgumentException naming the $type value, so a document
                // without metadata must resolve to a type.
                DocumentType = TypeConversionBinder.Instance.BindToType(assemblyName, typeName);
                if (DocumentType == null)
                    throw new ArgumentException("$type contained " + dollarType);

                SourceId = instance.Value<string>("Id");

                SourceSpaceId = instance.Value<string>("SpaceId");
            }

            // Falls back from Name to Username to ApiKeyHashed, and stays null when none of them
            // is present.
            Name = instance.Value<string>("Name") ?? instance.Value<string>("Username") ?? instance.Value<string>("ApiKeyHashed");
        }

        /// <summary>
        /// Sets the path and returns the same instance, so it can follow the constructor in one
        /// expression.
        /// </summary>
        public ImportedDocument FromSourceFile(string sourceFilePath)
        {
            SourceFilePath = sourceFilePath;
            return this;
        }

        public string SourceFilePath { get; private set; }

        public string SourceId { get; }

        public string SourceSpaceId { get; }

        public string Name { get; }

        public Type DocumentType { get; }

        public string JsonString => jsonString;

        /// <summary>
        /// Parses the stored string on every access, so edits to the returned object never reach
        /// the document.
        /// </summary>
        public JObject Json => (JObject) JToken.Parse(jsonString);

        public bool Deleted { get; }

        public T As<T>()
        {
            using (var stringReader = new StringReader(jsonString))
            using (var reader = new JsonTextReader(stringReader))
                return serializer.Deserialize<T>(reader);
        }

        public byte[] DecryptAsBytes(string path)
        {
            // Passing false makes a path with no match return null instead of throwing, and every
            // Decrypt method then returns null.
            var token = Json.SelectToken(path, false);
            if (token == null)
                return null;
            var encryptedBytes = token as JObject;
            // A value that is not an object is read as plain bytes with no decryption. An object
            // is read as EncryptedBytes and decrypted with the source key.
            if (encryptedBytes == null)
                return token.Value<byte[]>();

            var bytes = encryptedBytes.ToObject<EncryptedBytes>();
            return sourceMasterKeyEncryption.ToPlaintext(bytes);
        }

        public string DecryptAsBase64(string path)
        {
            var bytes = DecryptAsBytes(path);
            return bytes == null ? null : Convert.ToBase64String(bytes);
        }

        public string DecryptAsString(string path)
        {
            var bytes = DecryptAsBytes(path);
            return bytes == null ? null : System.Text.Encoding.UTF8.GetString(bytes);
        }
    }
}
