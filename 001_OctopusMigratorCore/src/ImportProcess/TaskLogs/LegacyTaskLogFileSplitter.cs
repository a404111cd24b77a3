/*
 * Splits a legacy task log stream in which a %%name%% line starts a new file and the lines after
 * it belong to that file. The current file's original and remapped ids live in fields, so one
 * instance must receive lines in stream order. Lines before any header, or under a header whose id
 * cannot be remapped, are counted as skipped and dropped.
 */
using System.IO;
using Octopus.Shared;
using Octopus.Shared.Util;


namespace Octopus.Migrator.Core.ImportProcess.TaskLogs
{
    public class LegacyTaskLogFileSplitter : ITaskLogFileSplitter
    {
        readonly ImportContext context;
        readonly ServerTaskIdMap serverTaskIds;
        string remappedId;
        string originalId;

        public LegacyTaskLogFileSplitter(ImportContext context)
        {
            this.context = context;
            serverTaskIds = new ServerTaskIdMap(context);
        }

        public TaskLogLine Split(string currentLine)
        {
            // A length above 4 means the name between the two %% markers is not empty.
            if (currentLine.StartsWith("%%") && currentLine.EndsWith("%%") && currentLine.Length > 4)
            {
                ParseLogHeaderLine(currentLine);
                return null;
            }
            if (remappedId != null)
            {
                return ParseTaskLogLine(currentLine);
            }
            if (remappedId == null)
            {
                context.Result.Increment(ReplaceStatus.SkippedIncomplete, "TaskLog line");
            }

            return null;
        }

        TaskLogLine ParseTaskLogLine(string currentLine)
        {
            // Strips byte-order-mark and zero-width-space characters from both ends and rewrites
            // every occurrence of the original id to the remapped one. The file name is the
            // lowercased remapped id plus .txt.
            currentLine = currentLine.Trim('\uFEFF', '\u200B')
                                     .Replace(originalId, remappedId);
            var taskLogLine = new TaskLogLine(remappedId.ToLowerInvariant() + ".txt", currentLine);

            // Blank lines are dropped without being counted.
            if (string.IsNullOrWhiteSpace(taskLogLine.Entry))
            {
                return null;
            }

            return taskLogLine;
        }

        void ParseLogHeaderLine(string currentLine)
        {
            var trimmed = currentLine.Substring(2, currentLine.Length - 4);
            // Cleared first, so that if this header fails to remap, the lines below it are not
            // filed under the previous file.
            remappedId = null;
            originalId = ExtractOriginalId(trimmed);
            if (originalId == null)
            {
                context.Result.Increment(ReplaceStatus.SkippedIncomplete, "TaskLog file");
                return;
            }

            remappedId = serverTaskIds.RemapOptional(originalId);
            if (remappedId == null)
            {
                context.Result.Increment(ReplaceStatus.SkippedIncomplete, "TaskLog file");
            }
        }

        static string ExtractOriginalId(string fileName)
        {
            // Example: a header %%abc.txt%% gives the id abc.
            return Path.GetFileNameWithoutExtension(fileName);
        }
    }
}
