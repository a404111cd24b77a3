/*
 * Converts one task log line from the JSON-array format into the current encoded format, keeping
 * its file name. The line is parsed with LogEncoder.ParseJson and re-encoded with
 * LogEncoder.Encode. A line is dropped, by returning null, when it is null or not a JSON array, or
 * when its entry parses to null. It is also dropped when it is older than the context's Oldest,
 * which is counted as SkippedTooOld. Any exception is counted as an error and logged, and the line
 * is dropped, so one bad line never stops the import.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Octopus.Core.Model.Logging;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.ImportProcess.TaskLogs
{
    public class TaskLogFormatConverter : ITaskLogFormatConverter
    {
        private readonly ImportContext context;
        private readonly ILog log = Log.Octopus();

        public TaskLogFormatConverter(ImportContext context)
        {
            this.context = context;
        }

        public TaskLogLine Process(TaskLogLine input)
        {
            if (input == null)
                return null;

            try
            {
                var reader = OpenReader(input);
                if (reader == null)
                    return null;

                // Lets the reader go on past the first top-level array without treating later
                // content as an error.
                reader.SupportMultipleContent = true;

                string correlationId;
                var entry = ConvertEntry(reader, out correlationId);
                if (entry == null)
                    return null;

                // An entry that occurred exactly at Oldest is kept; only strictly older ones are
                // skipped.
                if (context.Oldest > entry.OccurredAt)
                {
                    context.Result.Increment(ReplaceStatus.SkippedTooOld, "TaskLog line");
                    return null;
                }

                var encodedEntry = EncodeNewFormat(correlationId, entry);
                return new TaskLogLine(input.FileName, encodedEntry);
            }
            catch (Exception ex)
            {
                context.Result.Increment(ReplaceStatus.Error, "Could not read task log line");
                log.Error(ex, "Unable to read task log line: '" + input + "'");
                return null;
            }
        }

        /// <summary>
        /// Returns the reader already positioned on StartArray, ready for ParseJson. An empty entry
        /// or one starting with any other token returns null, and the line is dropped without being
        /// counted.
        /// </summary>
        static JsonTextReader OpenReader(TaskLogLine input)
        {
            var reader = new JsonTextReader(new StringReader(input.Entry));
            reader.Read();
            if (reader.TokenType == JsonToken.StartArray)
                return reader;

            return null;
        }

        static ActivityLogEntry ConvertEntry(JsonReader reader, out string correlationId)
        {
            var result = LogEncoder.ParseJson(reader);
            correlationId = result.Item1;
            return result.Item2;
        }

        static string EncodeNewFormat(string correlationId, ActivityLogEntry entry)
        {
            var encoder = new LogEncoder();

            var stringWriter = new StringWriter();
            encoder.Encode(correlationId, entry, stringWriter);

            // Trailing whitespace, such as a line break, is trimmed, since TaskLogFileWriter adds
            // the line ending itself with WriteLine.
            return stringWriter.ToString().TrimEnd();
        }
    }
}
