/*
 * Splits one raw task-log line into a structured TaskLogLine.
 */
namespace Octopus.Migrator.Core.ImportProcess.TaskLogs
{
    public interface ITaskLogFileSplitter
    {
        TaskLogLine Split(string currentLine);
    }
}
