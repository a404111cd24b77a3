/*
 * Holds the settings for one export run: the target directory, the master-key encryption, the JSON
 * serializer settings, and flags for task logs, cleaning the directory and inline-script handling.
 * The constructor validates the directory and both object arguments up front and stores everything
 * in readonly fields, so nothing changes after construction. ToString renders the settings as text
 * lines, leaving out the encryption and JSON settings.
 */
using System;
using Octopus.Core.Security.MasterKey;
using System.Text;
using Newtonsoft.Json;

namespace Octopus.Migrator.Core.ExportProcess
{
    public class ExporterConfiguration
    {
        public readonly string Directory;
        public readonly IMasterKeyEncryption Encryption;
        public readonly JsonSerializerSettings JsonSettings;
        public readonly bool IncludeTaskLogs;
        public readonly bool CleanDirectory;
        public readonly InlineScriptBehaviour InlineScriptHandling;

        public ExporterConfiguration(string directory, IMasterKeyEncryption encryption, JsonSerializerSettings jsonSerializerSettings, bool includeTaskLogs,  bool cleanDirectory, InlineScriptBehaviour inlineScriptHandling)
        {
            // A null, empty or whitespace-only directory throws ArgumentException. Encryption and
            // the JSON settings must be non-null; the booleans and the enum need no check.
            if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("The parameter 'directory' cannot be empty.", nameof(directory));
            Directory = directory;
            Encryption = encryption ?? throw new ArgumentNullException(nameof(encryption));
            JsonSettings = jsonSerializerSettings ?? throw new ArgumentNullException(nameof(jsonSerializerSettings));
            CleanDirectory = cleanDirectory;
            IncludeTaskLogs = includeTaskLogs;
            InlineScriptHandling = inlineScriptHandling;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.AppendLine($"Inline Script Handling: {InlineScriptHandling}");
            builder.AppendLine($"Include Task Logs: {IncludeTaskLogs}");
            builder.AppendLine($"Export Directory: {Directory}");
            builder.AppendLine($"Clean Directory: {CleanDirectory}");

            return builder.ToString();
        }

        public enum InlineScriptBehaviour
        {
            CopyToFiles,
            ExtractToFiles,
            LeaveInline
        }
    }
}
