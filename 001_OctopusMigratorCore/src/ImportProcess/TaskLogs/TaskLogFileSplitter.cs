/*
 * Maps one task log line to its target file, keeping no state between lines. The first element of
 * the line's JSON array is a path, and the part before its first slash is the file name. The part
 * of that name before the first underscore is the task id, which is remapped to this server's id.
 * A missing name or id throws a ControlledFailureException, and a task id with no mapping is
 * counted as skipped and dropped.
 */
using System.IO;
using Newtonsoft.Json;
using Octopus.Shared;
using Octopus.Shared.Util;


namespace Octopus.Migrator.Core.ImportProcess.TaskLogs
{
    public class TaskLogFileSplitter : ITaskLogFileSplitter
    {
        readonly ImportContext context;
        readonly ServerTaskIdMap serverTaskIds;

        public TaskLogFileSplitter(ImportContext context)
        {
            this.context = context;
            serverTaskIds = new ServerTaskIdMap(context);
        }

        public TaskLogLine Split(string currentLine)
        {
            if (currentLine == null)
            {
                return null;
            }

            var fileName = GetFileNameFromTaskLogLine(currentLine);
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ControlledFailureException("Failed to find 'filename' for task log line.");
            }

            var originalId = GetOriginalIdFromFilename(fileName);
            if (string.IsNullOrEmpty(originalId))
            {
                throw new ControlledFailureException("Failed to find 'original id' for task log line.");
            }

            var remappedId = serverTaskIds.RemapOptional(originalId);
            if (string.IsNullOrEmpty(remappedId))
            {
                // Counted once per dropped line, under the file label.
                context.Result.Increment(ReplaceStatus.SkippedIncomplete, "TaskLog file");
                return null;
            }

            // Replace ids in entry and filename.
            currentLine = currentLine.Replace(originalId, remappedId);
            fileName = fileName.Replace(originalId, remappedId)
                .ToLowerInvariant();

            return new TaskLogLine(fileName + ".txt", currentLine);
        }

        static string GetFileNameFromTaskLogLine(string currentLine)
        {
            var reader = new JsonTextReader(new StringReader(currentLine));
            reader.Read(); // Enter array
            var path = reader.ReadAsString();
            if (path == null)
                return null;
            var indexOfSlash = path.IndexOf("/", System.StringComparison.Ordinal);
            // A path with no slash is used whole as the file name.
            return indexOfSlash == -1 ? path : path.Substring(0, indexOfSlash);
        }

        static string GetOriginalIdFromFilename(string filename)
        {
            var indexOfUnderscore = filename.IndexOf("_");

            return indexOfUnderscore == -1 ? filename : filename.Substring(0, indexOfUnderscore);
        }
    }
}
