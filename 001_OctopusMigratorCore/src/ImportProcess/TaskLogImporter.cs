/*
 * Reads the backup's task log lines and turns each into a file name and entry with the backup's
 * splitter and format converter. The results are written under the server's log directory. Lines
 * are grouped by file name, each group is written through one TaskLogFileWriter, and counts of
 * created, skipped and failed items go into context.Result. About every 20 seconds, one finished
 * group logs progress and reloads the activity log storage configuration through the import
 * transaction. Controlled failures are logged and counted, and any other error is logged and
 * rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Octopus.Core.Data;
using Octopus.Core.Model.Logging;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using Octopus.Migrator.Core.ImportProcess.TaskLogs;
using Octopus.Migrator.Core.Pipeline;
using Octopus.Shared;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;


namespace Octopus.Migrator.Core.ImportProcess
{
    class TaskLogImporter
    {
        readonly ILogWithContext log = Shared.Diagnostics.Log.System();
        readonly IActivityLogConfigurationStore activityLogConfigurationStore;

        /// <summary>
        /// Seconds between progress reports and configuration reloads.
        /// </summary>
        const int SqlMaximumActivityIntervalSeconds = 20;

        public TaskLogImporter(IActivityLogConfigurationStore activityLogConfigurationStore)
        {
            this.activityLogConfigurationStore = activityLogConfigurationStore;
        }

        public void Import(ImportContext context)
        {
            try
            {
                // On a rollback import no task log files are written.
                if (context.ImportCommitBehavior == ImportCommitBehavior.Rollback)
                {
                    return;
                }

                var logsDirectory = Path.GetFullPath(activityLogConfigurationStore.GetLogDirectory());

                var elapsed = Stopwatch.StartNew();
                var cancellationTokenSource = new CancellationTokenSource();

                var splitter = context.Backup.GetTaskLogFileSplitter(context);
                var converter = context.Backup.GetTaskLogFormatConverter(context);

                // The lambda below captures this deadline, and every finishing group shares it, so
                // it is only advanced through Interlocked.CompareExchange.
                long nextReportMilliseconds = SqlMaximumActivityIntervalSeconds * 1000;
                Pipeline.Pipeline.Start(context.Backup.GetTaskLogLines(), 4, cancellationTokenSource.Token)
                    .Then(x => converter.Process(splitter.Split(x)), 1)
                    .SegmentParallel(x => x.FileName, 10, 200)
                    .Then(p =>
                    {
                        var count = 0;
                        using (var writer = new TaskLogFileWriter(logsDirectory, new OctopusPhysicalFileSystem(), context.Result))
                        {
                            foreach (var item in p)
                            {
                                count++;
                                writer.Write(item);
                            }
                        }

                        var milli = elapsed.ElapsedMilliseconds;
                        // Only a group finishing after the current deadline may report.
                        if (milli <= nextReportMilliseconds) return count;

                        var reportMilliseconds = nextReportMilliseconds;
                        var newNextReportMilliseconds = reportMilliseconds + SqlMaximumActivityIntervalSeconds * 1000;
                        // Of several groups passing the deadline together, only the one whose
                        // exchange succeeds reports. Example: with the deadline at 20000 ms, two
                        // groups ending at 20500 ms both read 20000. One moves it to 40000; the
                        // other sees 40000 and returns.
                        if (Interlocked.CompareExchange(ref nextReportMilliseconds, newNextReportMilliseconds, reportMilliseconds)
                            != reportMilliseconds) return count;

                        // Refresh non-critical stuff in SQL periodically
                        context.Transaction.LoadRequired<ActivityLogStorageConfiguration>(
                            ActivityLogStorageConfiguration.SingletonId);

                        // Totals across every group so far, read from the shared result.
                        var totalFileCount = context.Result.CountOf(ReplaceStatus.Created, "TaskLog file");
                        var totalLineCount = context.Result.CountOf(ReplaceStatus.Created, "TaskLog line");

                        log.InfoFormat("  Progress: {0} files {1} lines", totalFileCount, totalLineCount);
                        return count;
                    }, 1)
                    .Sum();
            }

            catch (Exception ex) when (AsControlledFailure(ex) != null)
            {
                // The filter already matched, so this returns the same failure; its message is
                // also the key the error is counted under.
                var failure = AsControlledFailure(ex);
                log.ErrorFormat("  Error importing task log: {0}", failure.Message);
                context.Result.Increment(ReplaceStatus.Error, failure.Message);
            }

            catch (Exception ex)
            {
                log.ErrorFormat(ex, "  An unexpected error occurred when importing task logs: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// The lines are split and written on the pipeline's own threads, so a controlled failure
        /// there (a line that names no task) reaches the caller wrapped in an AggregateException,
        /// beside the steps it cancelled. Null when anything else went wrong.
        /// </summary>
        static ControlledFailureException AsControlledFailure(Exception ex)
        {
            // A failure thrown outside the pipeline arrives unwrapped.
            if (!(ex is AggregateException aggregate))
                return ex as ControlledFailureException;

            var inner = aggregate.Flatten().InnerExceptions;
            // Any error other than a controlled failure or a cancellation means the whole failure
            // is not a controlled one.
            if (inner.Any(e => !(e is ControlledFailureException) && !(e is OperationCanceledException)))
                return null;

            return inner.OfType<ControlledFailureException>().FirstOrDefault();
        }
    }
}
