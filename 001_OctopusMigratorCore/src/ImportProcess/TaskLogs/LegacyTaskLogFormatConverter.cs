/*
 * Rewrites one legacy task log line, a JSON array, into the format produced by LogEncoder, keeping
 * its file name. Entries older than context.Oldest are counted as too old and dropped. A line that
 * cannot be read is counted as an error, logged and dropped instead of stopping the import.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Octopus.Core.Model.Logging;
using Octopus.Diagnostics;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.ImportProcess.TaskLogs
{
    public class LegacyTaskLogFormatConverter : ITaskLogFormatConverter
    {
        /// <summary>
        /// The first array element selects the layout: L entries end with a detail string, P
        /// entries with a percent complete.
        /// </summary>
        const string LogPrefix = "L";
        const string ProgressPrefix = "P";

        readonly ImportContext context;
        readonly ILog log = Shared.Diagnostics.Log.Octopus();

        public LegacyTaskLogFormatConverter(ImportContext context)
        {
            this.context = context;
        }

        public TaskLogLine Process(TaskLogLine input)
        {
            if (input == null)
            {
                return null;
            }

            try
            {
                // Old format is JSON array
                var reader = OpenReader(input);
                // A line that is not a JSON array is dropped without being counted.
                if (reader == null) return null;
                var entry = ConvertEntry(reader, out string correlationId);
                if (entry == null)
                    return null;

                // Skip if 'too old'
                if (context.Oldest > entry.OccurredAt)
                {
                    context.Result.Increment(ReplaceStatus.SkippedTooOld, "TaskLog line");
                    return null;
                }

                // Replace contents with nice new format. The DB file Id is irrelevant.
                var newFormat = EncodeNewFormat(correlationId, entry);

                return new TaskLogLine(input.FileName, newFormat);
            }
            catch (Exception e)
            {
                context.Result.Increment(ReplaceStatus.Error, "Could not read task log line");
                log.Error(e, "Unable to read task log line: '" + input + "'");
                return null;
            }
        }

        static JsonTextReader OpenReader(TaskLogLine input)
        {
            var reader = new JsonTextReader(new StringReader(input.Entry));
            reader.Read(); // Enter array
            if (reader.TokenType != JsonToken.StartArray) return null;
            return reader;
        }

        /// <summary>
        /// Reads the array elements in a fixed order: type, correlation id, time, category name,
        /// group (discarded), message, then detail or percent. A type other than L or P, a missing
        /// time, or a category name that Enum.Parse cannot match throws, which Process turns into
        /// an error count.
        /// </summary>
        static ActivityLogEntry ConvertEntry(JsonReader reader, out string correlationId)
        {
            var messageType = reader.ReadAsString();
            if (messageType != LogPrefix && messageType != ProgressPrefix)
                throw new ArgumentException("Invalid log entry");

            correlationId = reader.ReadAsString();
            var occurredAt = reader.ReadAsDateTimeOffset();
            if (!occurredAt.HasValue)
                throw new ArgumentException("Log entries must have a date on which they occurred");

            var categoryString = reader.ReadAsString();
            ActivityLogEntryCategory category = (ActivityLogEntryCategory)Enum.Parse(typeof(ActivityLogEntryCategory), categoryString);
            // Ignore Group
            reader.ReadAsString();
            var messageText = reader.ReadAsString();

            var detail = messageType == LogPrefix ? reader.ReadAsString() : null;
            var percentComplete = messageType == ProgressPrefix ? reader.ReadAsInt32() : (int?)null;

            return new ActivityLogEntry(occurredAt.Value, category, messageText, detail, percentComplete);
        }

        static string EncodeNewFormat(string correlationId, ActivityLogEntry entry)
        {
            var encoder = new LogEncoder();
            var output = new StringWriter();
            encoder.Encode(correlationId, entry, output);
            // Trailing whitespace is trimmed from the encoded text.
            return output.ToString().TrimEnd();
        }
    }
}
