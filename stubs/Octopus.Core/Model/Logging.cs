// Stand-in of the server core: task log entries and their one-line JSON encoding.
using System;
using System.IO;
using Nevermore.Mapping;
using Newtonsoft.Json;

namespace Octopus.Core.Model.Logging
{
    public class ActivityLogStorageConfiguration : Nevermore.Contracts.IId, IHaveCustomId
    {
        public const string SingletonId = "activitylogstorage";

        public string Id { get; set; }
    }

    public enum ActivityLogEntryCategory
    {
        Trace,
        Verbose,
        Info,
        Planned,
        Highlight,
        Wait,
        Gap,
        Alert,
        Warning,
        Error,
        Fatal,
        Updated,
        Finished,
        Abandoned
    }

    public class ActivityLogEntry
    {
        public ActivityLogEntry(DateTimeOffset occurredAt, ActivityLogEntryCategory category, string messageText, string detail, int? progressPercentage)
        {
            OccurredAt = occurredAt;
            Category = category;
            MessageText = messageText;
            Detail = detail;
            ProgressPercentage = progressPercentage;
        }

        public DateTimeOffset OccurredAt { get; }
        public ActivityLogEntryCategory Category { get; }
        public string MessageText { get; }
        public string Detail { get; }
        public int? ProgressPercentage { get; }
    }

    /// <summary>
    /// One task log entry per line, as a JSON array:
    /// ["&lt;correlation id&gt;", "&lt;category&gt;", "&lt;occurred at, ISO 8601&gt;", "&lt;message&gt;", "&lt;detail&gt;" or null, &lt;percent&gt; or null].
    /// The correlation id starts with the log file's name ("ServerTasks-1/...").
    /// </summary>
    public class LogEncoder
    {
        public void Encode(string correlationId, ActivityLogEntry entry, TextWriter output)
        {
            using (var writer = new JsonTextWriter(output) { CloseOutput = false, Formatting = Formatting.None, DateFormatHandling = DateFormatHandling.IsoDateFormat })
            {
                writer.WriteStartArray();
                writer.WriteValue(correlationId);
                writer.WriteValue(entry.Category.ToString());
                writer.WriteValue(entry.OccurredAt);
                writer.WriteValue(entry.MessageText);
                writer.WriteValue(entry.Detail);
                writer.WriteValue(entry.ProgressPercentage);
                writer.WriteEndArray();
            }
            output.WriteLine();
        }

        /// <summary>Reads one encoded entry; the reader is before the array or on its start.</summary>
        public static Tuple<string, ActivityLogEntry> ParseJson(JsonReader reader)
        {
            if (reader.TokenType == JsonToken.None)
                reader.Read();
            if (reader.TokenType != JsonToken.StartArray)
                throw new FormatException("A task log entry must be a JSON array");

            var correlationId = reader.ReadAsString();
            var category = (ActivityLogEntryCategory)Enum.Parse(typeof(ActivityLogEntryCategory), reader.ReadAsString());
            var occurredAt = reader.ReadAsDateTimeOffset() ?? throw new FormatException("A task log entry must have the time it occurred");
            var messageText = reader.ReadAsString();
            var detail = reader.ReadAsString();
            var percentage = reader.ReadAsInt32();
            reader.Read();
            if (reader.TokenType != JsonToken.EndArray)
                throw new FormatException("A task log entry has more elements than expected");

            return Tuple.Create(correlationId, new ActivityLogEntry(occurredAt, category, messageText, detail, percentage));
        }
    }

    public class ActivityLogStorageConfigurationMap : DocumentMap<ActivityLogStorageConfiguration>
    {
    }
}
