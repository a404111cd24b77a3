/*
 * Transforms a TaskLogLine into another TaskLogLine.
 */
namespace Octopus.Migrator.Core.ImportProcess.TaskLogs
{
    public interface ITaskLogFormatConverter
    {
        TaskLogLine Process(TaskLogLine input);
    }
}
