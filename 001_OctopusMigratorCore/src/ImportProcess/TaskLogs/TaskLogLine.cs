/*
 * Immutable pair of a target log file name and one line of log text; ToString shows both in error
 * messages.
 */
namespace Octopus.Migrator.Core.ImportProcess.TaskLogs
{
    public class TaskLogLine
    {
        public TaskLogLine(string fileName, string entry)
        {
            FileName = fileName;
            Entry = entry;
        }

        public string FileName { get; }
        public string Entry { get; }

        public override string ToString()
        {
            return "{TaskLogLine F: " + FileName + " E:'" + Entry + "'}";
        }
    }
}
