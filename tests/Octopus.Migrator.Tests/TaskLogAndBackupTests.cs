/*
 * Drives the migrator console end to end through Run, then inspects the resulting server home: its
 * store through ServerHome transactions and its TaskLogs folder on disk. Each test builds its
 * input under a private temporary root. That input is either an export folder of JSON task
 * documents with current-format log files, or a 2.x backup package assembled by Backup from
 * RavenDB-style documents, encrypted attachments and legacy activity-log lines. Expected log lines
 * are produced with the server's own LogEncoder through CurrentLine, so assertions compare exact
 * text. Task ids are looked up by description after each import, because the imported tasks carry
 * new ids. The xUnit collection runs these tests one at a time with the other MigratorConsole
 * tests, and Dispose deletes the root afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Variables;
using Octopus.Core.Security.MasterKey;
using Xunit;

using static Octopus.Migrator.Tests.MigratorConsole;

namespace Octopus.Migrator.Tests
{
    /// <summary>
    /// Task logs through export and import, in both line formats, and the import of a 2.x backup
    /// package, each through the migrator's start.
    /// </summary>
    [Collection(nameof(MigratorConsole))]
    public class TaskLogAndBackupTests : IDisposable
    {
        /// <summary>
        /// Passed to every export-folder import and export; backup imports are unlocked with
        /// --masterkey instead.
        /// </summary>
        const string Password = "migrator";
        /// <summary>
        /// A fresh GUID for each instance, and xUnit creates a new instance per test, so every test
        /// gets its own root for all of its folders and backup packages.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "tasklogs-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The check keeps Dispose from throwing when the root was never created; the delete is
            // recursive.
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        // ---- The jobs ----

        [Fact]
        public void ExportWithTaskLogsCopiesTheHomeTaskLogFolder()
        {
            // First imports without task logs so the home holds the tasks, then writes log files
            // straight into the home's TaskLogs, one of them in a nested folder named old.
            var home = Folder("home");
            Assert.Equal(0, Run("import", "--home", home, "--directory", ExportFolderWithTasks(), "--password", Password).ExitCode);
            File.WriteAllText(Path.Combine(home, "TaskLogs", "servertasks-1.txt"), CurrentLine("ServerTasks-1", "Deployed", Recently) + Environment.NewLine);
            Directory.CreateDirectory(Path.Combine(home, "TaskLogs", "old"));
            File.WriteAllText(Path.Combine(home, "TaskLogs", "old", "servertasks-2.txt"), CurrentLine("ServerTasks-2", "Archived", Recently) + Environment.NewLine);

            var output = Path.Combine(root, "out");
            // With --include-task-logs the export must reproduce the TaskLogs tree, nested folder
            // included, with identical text.
            var run = Run("export", "--home", home, "--directory", output, "--password", Password, "--include-task-logs");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(File.ReadAllText(Path.Combine(home, "TaskLogs", "servertasks-1.txt")),
                File.ReadAllText(Path.Combine(output, "TaskLogs", "servertasks-1.txt")));
            Assert.Equal(File.ReadAllText(Path.Combine(home, "TaskLogs", "old", "servertasks-2.txt")),
                File.ReadAllText(Path.Combine(output, "TaskLogs", "old", "servertasks-2.txt")));
        }

        [Fact]
        public void ImportWithTaskLogsWritesEachTaskLogUnderTheTasksNewId()
        {
            var home = Folder("home");

            // The export folder holds two tasks, ServerTasks-301 and ServerTasks-302, whose logs
            // sit at the top of TaskLogs and in TaskLogs/archive respectively.
            var run = Run("import", "--home", home, "--directory", ExportFolderWithTasks(), "--password", Password, "--include-task-logs");

            Assert.Equal(0, run.ExitCode);
            // The tasks get new ids on import, so they are found by description. The expected
            // lines use those ids, which shows that the correlation id inside each line, step-1
            // suffix included, is rewritten. The Api log came from TaskLogs/archive but is read
            // from the top of the home's TaskLogs.
            var web = TaskId(home, "Deploy Web");
            var api = TaskId(home, "Deploy Api");
            Assert.Equal(LogFileNames(web, api), TaskLogFiles(home));
            Assert.Equal(new[]
            {
                CurrentLine(web, "Deploying Web", Recently),
                CurrentLine(web + "/step-1", "Step 1 done", Recently.AddMinutes(1), "detail"),
            }, TaskLog(home, web));
            Assert.Equal(new[] {CurrentLine(api, "Deploying Api", Recently)}, TaskLog(home, api));
        }

        [Fact]
        public void ImportOfA2xBackupStoresDocumentsAttachmentsAndActivityLogs()
        {
            var home = Folder("home");
            // A fresh random key; Backup encrypts every part with it, and the same key is given on
            // the command line so the key check matches.
            var key = NewMasterKey();
            var backup = Backup(key, LegacyDocuments(), LegacyAttachments(key), LegacyActivityLogs());

            // --file names a backup package where the other imports give an export --directory.
            var run = Run("import", "--home", home, "--file", backup, "--masterkey", key, "--include-task-logs");

            Assert.Equal(0, run.ExitCode);
            var server = new ServerHome(home);
            using (var transaction = server.Store.BeginTransaction())
            {
                // The legacy ids such as environments-11 are not kept, so the new environment ids
                // are read back to check the references below against them.
                var environments = transaction.Query<DeploymentEnvironment>().ToList();
                Assert.Equal(new[] {"Development", "Production"}, environments.Select(e => e.Name).OrderBy(n => n));
                var development = environments.Single(e => e.Name == "Development").Id;
                var production = environments.Single(e => e.Name == "Production").Id;

                var lifecycle = transaction.Query<Lifecycle>().ToList().Single();
                Assert.Equal("Standard", lifecycle.Name);
                // The 2.x documents carry no space id, yet the imported lifecycle is in Spaces-1.
                Assert.Equal("Spaces-1", lifecycle.SpaceId);
                // The phase targets were rewritten from legacy ids to new ones: Test named
                // environments-11 (Development) and Live named environments-12 (Production).
                Assert.Equal(new[] {development}, lifecycle.Phases[0].AutomaticDeploymentTargets);
                Assert.Equal(new[] {production}, lifecycle.Phases[1].OptionalDeploymentTargets);

                var group = transaction.Query<ProjectGroup>().ToList().Single();
                Assert.Equal("Websites", group.Name);
                var project = transaction.Query<Project>().ToList().Single();
                Assert.Equal("Web", project.Name);
                Assert.Equal(group.Id, project.ProjectGroupId);
                Assert.Equal(lifecycle.Id, project.LifecycleId);
                // The variable set and deployment process are reached through the project's
                // rewritten reference ids, and each OwnerId points back at the project's new id.
                var variables = transaction.Load<VariableSet>(project.VariableSetId);
                Assert.Equal(project.Id, variables.OwnerId);
                Assert.Equal("Greeting", variables.Variables.Single().Name);
                Assert.Equal(project.Id, transaction.Load<DeploymentProcess>(project.DeploymentProcessId).OwnerId);

                var task = transaction.Query<ServerTask>().ToList().Single();
                Assert.Equal("Deploy Web release 1.0.0 to Development", task.Description);
                Assert.Equal(project.Id, task.ProjectId);
                Assert.Equal(development, task.EnvironmentId);

                // The attachment was encrypted in the package and keyed by artifacts-51. Reading
                // Deployment output under the new artifact id shows it was decrypted and stored
                // again under that id.
                var artifact = transaction.Query<Artifact>().ToList().Single();
                Assert.Equal(task.Id, artifact.ServerTaskId);
                using (var stored = server.AttachmentStore.Get(artifact.Id))
                using (var reader = new StreamReader(stored))
                    Assert.Equal("Deployment output", reader.ReadToEnd());

                Assert.Equal(LogFileNames(task.Id), TaskLogFiles(home));
                // Traced from LegacyActivityLogs: the first L line's last field became the detail,
                // the P line's 50 became the percentage, and each category came through.
                // ServerTasks-101/deploy became the new task id with the same /deploy suffix.
                Assert.Equal(new[]
                {
                    CurrentLine(task.Id + "/deploy", "Deploying Web", Legacy, "to Development", category: "Info"),
                    CurrentLine(task.Id + "/deploy", "Halfway", Legacy.AddMinutes(1), percent: 50, category: "Info"),
                    CurrentLine(task.Id + "/deploy", "Deployed", Legacy.AddMinutes(2), category: "Highlight"),
                }, TaskLog(home, task.Id));
            }
        }

        // ---- Task logs in the current line format (an export folder) ----

        [Fact]
        public void MoreTaskLogsThanTheBuffersHoldAreAllWritten()
        {
            var folder = Folder("export");
            // Forty tasks, ServerTasks-401 to ServerTasks-440, each with its own one-line log
            // file.
            var ids = Enumerable.Range(401, 40).Select(n => "ServerTasks-" + n).ToArray();
            foreach (var id in ids)
            {
                WriteServerTask(folder, id, "Spaces-1", "Deploy " + id);
                WriteLines(Path.Combine(folder, "TaskLogs", id.ToLowerInvariant() + ".txt"), CurrentLine(id, "Deployed", Recently));
            }
            var home = Folder("home");

            // Runs on a thread-pool task so that an import that never finishes fails the test
            // after two minutes instead of hanging the run.
            var import = System.Threading.Tasks.Task.Run(() => Run("import", "--home", home, "--directory", folder, "--password", Password, "--include-task-logs"));

            Assert.True(import.Wait(TimeSpan.FromMinutes(2)), "The import did not finish");
            Assert.Equal(0, import.Result.ExitCode);
            // Counts the files instead of naming them: all 40 logs must arrive.
            Assert.Equal(ids.Length, TaskLogFiles(home).Length);
        }

        [Fact]
        public void LinesOlderThanMaxAgeAreDropped()
        {
            var folder = Folder("export");
            WriteServerTask(folder, "ServerTasks-301", "Spaces-1", "Deploy Web");
            // Recently is midnight UTC two days back, inside 30 days. The other line is 100 days
            // old and beyond --maxage 30, so only Lately survives.
            WriteLines(Path.Combine(folder, "TaskLogs", "servertasks-301.txt"),
                CurrentLine("ServerTasks-301", "Long ago", DateTimeOffset.UtcNow.AddDays(-100)),
                CurrentLine("ServerTasks-301", "Lately", Recently));
            var home = Folder("home");

            Assert.Equal(0, Run("import", "--home", home, "--directory", folder, "--password", Password, "--include-task-logs", "--maxage", "30").ExitCode);

            var web = TaskId(home, "Deploy Web");
            Assert.Equal(new[] {CurrentLine(web, "Lately", Recently)}, TaskLog(home, web));
        }

        [Fact]
        public void ExistingTaskLogFilesAreKept()
        {
            var folder = ExportFolderWithTasks();
            var home = Folder("home");
            // First import without logs creates the two tasks; then a one-line file is written
            // where the Web task's log belongs.
            Assert.Equal(0, Run("import", "--home", home, "--directory", folder, "--password", Password).ExitCode);
            var web = TaskId(home, "Deploy Web");
            var api = TaskId(home, "Deploy Api");
            File.WriteAllText(Path.Combine(home, "TaskLogs", web.ToLowerInvariant() + ".txt"), "kept" + Environment.NewLine);

            // The same folder again, now with logs, must leave that file as it is, write the Api
            // log, and not add the two tasks a second time.
            var run = Run("import", "--home", home, "--directory", folder, "--password", Password, "--include-task-logs");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(new[] {"kept"}, TaskLog(home, web));
            Assert.Equal(new[] {CurrentLine(api, "Deploying Api", Recently)}, TaskLog(home, api));
            Assert.Equal(2, ServerTaskCount(home));
        }

        [Fact]
        public void NoLogsImportsTheDocumentsWithoutTheirLogs()
        {
            var home = Folder("home");

            // --no-logs wins over --include-task-logs here: both tasks are stored but no log file
            // is written.
            Assert.Equal(0, Run("import", "--home", home, "--directory", ExportFolderWithTasks(), "--password", Password, "--include-task-logs", "--no-logs").ExitCode);

            Assert.Equal(2, ServerTaskCount(home));
            Assert.Empty(TaskLogFiles(home));
        }

        [Fact]
        public void OnlyLogsWritesTheLogsOfTasksAlreadyImportedAndNothingElse()
        {
            var folder = ExportFolderWithTasks();
            // The folder used for the logs-only run holds a third task, ServerTasks-303 with a
            // log. The home is first filled from a separate folder with only the Web and Api
            // tasks.
            WriteServerTask(folder, "ServerTasks-303", "Spaces-1", "Deploy Docs");
            WriteLines(Path.Combine(folder, "TaskLogs", "servertasks-303.txt"), CurrentLine("ServerTasks-303", "Deploying Docs", Recently));
            var home = Folder("home");
            Assert.Equal(0, Run("import", "--home", home, "--directory", ExportFolderWithTasks(), "--password", Password).ExitCode);

            // --only-logs stores no documents, so Deploy Docs is not added and its log is not
            // written. Only the two tasks already in the home get log files.
            var run = Run("import", "--home", home, "--directory", folder, "--password", Password, "--include-task-logs", "--only-logs");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(2, ServerTaskCount(home));
            var web = TaskId(home, "Deploy Web");
            var api = TaskId(home, "Deploy Api");
            Assert.Equal(LogFileNames(web, api), TaskLogFiles(home));
            Assert.Equal(new[] {CurrentLine(api, "Deploying Api", Recently)}, TaskLog(home, api));
        }

        [Fact]
        public void ADryRunWritesNoLogs()
        {
            var home = Folder("home");

            // A dry run stores neither the tasks nor their logs.
            Assert.Equal(0, Run("import", "--home", home, "--directory", ExportFolderWithTasks(), "--password", Password, "--include-task-logs", "--dry-run").ExitCode);

            Assert.Equal(0, ServerTaskCount(home));
            Assert.Empty(TaskLogFiles(home));
        }

        [Fact]
        public void LinesOfTasksThatWereNotImportedAreSkipped()
        {
            var folder = ExportFolderWithTasks();
            // ServerTasks-399 has a log file but no task document in the folder, so its file must
            // not appear in the home.
            WriteLines(Path.Combine(folder, "TaskLogs", "servertasks-399.txt"), CurrentLine("ServerTasks-399", "Deleted task", Recently));
            var home = Folder("home");

            Assert.Equal(0, Run("import", "--home", home, "--directory", folder, "--password", Password, "--include-task-logs").ExitCode);

            Assert.Equal(LogFileNames(TaskId(home, "Deploy Web"), TaskId(home, "Deploy Api")), TaskLogFiles(home));
        }

        [Fact]
        public void ALineThatNamesNoTaskStopsTheTaskLogsAsAnError()
        {
            var folder = ExportFolderWithTasks();
            // An empty correlation id makes a line that names no task to file it under.
            WriteLines(Path.Combine(folder, "TaskLogs", "stray.txt"), CurrentLine("", "Nobody's", Recently));
            var home = Folder("home");

            var run = Run("import", "--home", home, "--directory", folder, "--password", Password, "--include-task-logs");

            // The failure is reported on the error stream without changing the exit code, and the
            // two task documents stay imported.
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Error importing task log: Failed to find 'filename' for task log line.", run.Error);
            Assert.Equal(2, ServerTaskCount(home));
        }

        // ---- Task logs in the legacy line format (a 2.x backup) ----

        [Fact]
        public void LegacyBlocksGoToTheFilesOfTheirTasks()
        {
            var home = Folder("home");
            var key = NewMasterKey();
            var documents = LegacyDocuments();
            // A second task so that the activity logs hold two blocks.
            documents.Add(LegacyServerTask("ServerTasks-102", "Check the health of every machine", Legacy));
            var logs = new[]
            {
                "%%ServerTasks-102.txt%%",
                "\uFEFF" + LegacyLine("L", "ServerTasks-102/health", Legacy, "Info", "Checking", null) + "\u200B",
                LegacyLine("L", "ServerTasks-102/health", Legacy.AddSeconds(1), "Warning", "web-01 is slow", "12 s"),
                "",
                "%%ServerTasks-101.txt%%",
                LegacyLine("L", "ServerTasks-101/deploy", Legacy, "Info", "Deploying Web", null),
            };

            Assert.Equal(0, Run("import", "--home", home, "--file", Backup(key, documents, LegacyAttachments(key), logs), "--masterkey", key, "--include-task-logs").ExitCode);

            var deploy = TaskId(home, "Deploy Web release 1.0.0 to Development");
            var health = TaskId(home, "Check the health of every machine");
            // Each block landed in the file of its task's new id, with correlation ids rewritten
            // and the 12 s last field kept as the detail.
            Assert.Equal(LogFileNames(deploy, health), TaskLogFiles(home));
            Assert.Equal(new[]
            {
                CurrentLine(health + "/health", "Checking", Legacy),
                CurrentLine(health + "/health", "web-01 is slow", Legacy.AddSeconds(1), "12 s", category: "Warning"),
            }, TaskLog(home, health));
            Assert.Equal(new[] {CurrentLine(deploy + "/deploy", "Deploying Web", Legacy)}, TaskLog(home, deploy));
        }

        [Fact]
        public void LegacyLinesThatCannotBeFiledAreLeftOut()
        {
            var home = Folder("home");
            var key = NewMasterKey();
            // Three lines must be left out: one before any header has no task, one sits under the
            // header of ServerTasks-999 which the backup lacks, and one has an unknown category.
            var logs = new[]
            {
                LegacyLine("L", "ServerTasks-101/deploy", Legacy, "Info", "Before any header", null),
                "%%ServerTasks-999.txt%%",
                LegacyLine("L", "ServerTasks-999/deploy", Legacy, "Info", "A task that is not in the backup", null),
                "%%ServerTasks-101.txt%%",
                LegacyLine("L", "ServerTasks-101/deploy", Legacy, "NoSuchCategory", "Unreadable", null),
                LegacyLine("L", "ServerTasks-101/deploy", Legacy, "Info", "Deploying Web", null),
            };

            var run = Run("import", "--home", home, "--file", Backup(key, LegacyDocuments(), LegacyAttachments(key), logs), "--masterkey", key, "--include-task-logs");

            // The unreadable line is reported on the error stream while the import still succeeds.
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Unable to read task log line", run.Error);
            var deploy = TaskId(home, "Deploy Web release 1.0.0 to Development");
            Assert.Equal(LogFileNames(deploy), TaskLogFiles(home));
            Assert.Equal(new[] {CurrentLine(deploy + "/deploy", "Deploying Web", Legacy)}, TaskLog(home, deploy));
        }

        [Fact]
        public void LegacyLinesOlderThanMaxAgeAreDropped()
        {
            var home = Folder("home");
            var key = NewMasterKey();
            var documents = LegacyDocuments();
            // This task completed Recently, while ServerTasks-101 completed in 2015.
            documents.Add(LegacyServerTask("ServerTasks-103", "Check the health of every machine", Recently));
            var logs = new[]
            {
                "%%ServerTasks-101.txt%%",
                LegacyLine("L", "ServerTasks-101/deploy", Legacy, "Info", "Deploying Web", null),
                "%%ServerTasks-103.txt%%",
                LegacyLine("L", "ServerTasks-103/health", DateTimeOffset.UtcNow.AddDays(-100), "Info", "Long ago", null),
                LegacyLine("L", "ServerTasks-103/health", Recently, "Info", "Lately", null),
            };

            Assert.Equal(0, Run("import", "--home", home, "--file", Backup(key, documents, LegacyAttachments(key), logs), "--masterkey", key,
                "--include-task-logs", "--maxage", "30").ExitCode);

            var health = TaskId(home, "Check the health of every machine");
            // Only the health log exists: the Deploy Web block holds only a 2015 line, older than
            // 30 days, so no file is written for it. In the health block the 100-day-old line is
            // dropped.
            Assert.Equal(LogFileNames(health), TaskLogFiles(home));
            Assert.Equal(new[] {CurrentLine(health + "/health", "Lately", Recently)}, TaskLog(home, health));
        }

        [Fact]
        public void ActivityLogsAreImportedOnlyWhenAskedAndOnlyWhenThere()
        {
            var key = NewMasterKey();
            var withLogs = Backup(key, LegacyDocuments(), LegacyAttachments(key), LegacyActivityLogs());
            // A null activity log list makes Backup leave that part out of the package.
            var withoutLogs = Backup(key, LegacyDocuments(), LegacyAttachments(key), null);
            var notAsked = Folder("not-asked");
            var notThere = Folder("not-there");

            // notAsked imports a package with logs but without --include-task-logs; notThere asks
            // for logs from a package that has none. Both must import the one task and write no
            // log file.
            Assert.Equal(0, Run("import", "--home", notAsked, "--file", withLogs, "--masterkey", key).ExitCode);
            Assert.Equal(0, Run("import", "--home", notThere, "--file", withoutLogs, "--masterkey", key, "--include-task-logs").ExitCode);

            Assert.Equal(1, ServerTaskCount(notAsked));
            Assert.Empty(TaskLogFiles(notAsked));
            Assert.Equal(1, ServerTaskCount(notThere));
            Assert.Empty(TaskLogFiles(notThere));
        }

        [Fact]
        public void DeletedAndUntypedDocumentsOfABackupAreSkippedAndWorkersAreImported()
        {
            var home = Folder("home");
            var key = NewMasterKey();
            var documents = LegacyDocuments();
            // A third environment, Retired, is marked Deleted in its RavenDB metadata.
            var deleted = LegacyDocument("DeploymentEnvironments", "Octopus.Core.Model.Environments.DeploymentEnvironment", "environments-13", new {Name = "Retired"});
            deleted["@metadata"]["Deleted"] = true;
            documents.Add(deleted);
            // A backup configuration document, a type the assertions never look at; the import
            // must still succeed with it present.
            documents.Add(LegacyDocument("BackupConfigurations", "Octopus.Core.Model.Backups.BackupConfiguration", "backupconfigurations-1", new {Name = "Nightly"}));
            documents.Add(LegacyDocument("Workers", "Octopus.Core.Model.Machines.Workers.Worker", "workers-1", new {Name = "build-01"}));

            Assert.Equal(0, Run("import", "--home", home, "--file", Backup(key, documents, LegacyAttachments(key), null), "--masterkey", key).ExitCode);

            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                // Only Development and Production are stored, so the deleted Retired environment
                // was skipped.
                Assert.Equal(new[] {"Development", "Production"}, transaction.Query<DeploymentEnvironment>().ToList().Select(e => e.Name).OrderBy(n => n));
                Assert.Equal("build-01", transaction.Query<Worker>().ToList().Single().Name);
            }
        }

        // ---- Refusals ----

        [Fact]
        public void AWrongMasterKeyIsRefused()
        {
            var home = Folder("home");
            var key = NewMasterKey();
            var otherKey = NewMasterKey();
            var backup = Backup(key, LegacyDocuments(), LegacyAttachments(key), LegacyActivityLogs());
            // keyCheck: null leaves out the masterkeycheck part, so the import has nothing to test
            // the key against.
            var noKeyCheck = Backup(key, LegacyDocuments(), LegacyAttachments(key), LegacyActivityLogs(), keyCheck: null);

            var wrongKey = Run("import", "--home", home, "--file", backup, "--masterkey", otherKey, "--include-task-logs");
            var missingCheck = Run("import", "--home", home, "--file", noKeyCheck, "--masterkey", key, "--include-task-logs");

            // The wrong key and the missing check fail the same way, with exit code 1 and one
            // message. The shared home ends up with no tasks and no log files.
            foreach (var run in new[] {wrongKey, missingCheck})
            {
                Assert.Equal(1, run.ExitCode);
                Assert.Contains("The master key that you provided did not match the master key of the Octopus Server that created this backup.", run.Error);
            }
            Assert.Equal(0, ServerTaskCount(home));
            Assert.Empty(TaskLogFiles(home));
        }

        [Fact]
        public void ABackupWithNoLifecycleIsRefusedAndNothingIsStored()
        {
            var home = Folder("home");
            var key = NewMasterKey();
            // Every legacy document except the lifecycle.
            var documents = LegacyDocuments().Where(d => d["@metadata"].Value<string>("Raven-Entity-Name") != "Lifecycles").ToList();

            var run = Run("import", "--home", home, "--file", Backup(key, documents, LegacyAttachments(key), LegacyActivityLogs()), "--masterkey", key, "--include-task-logs");

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("This backup does not appear to be from an Octopus 2.6 server.", run.Error);
            // No environments either, though the package held two: the refusal stores nothing at
            // all.
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
                Assert.Empty(transaction.Query<DeploymentEnvironment>().ToList());
            Assert.Equal(0, ServerTaskCount(home));
            Assert.Empty(TaskLogFiles(home));
        }

        // ---- Helpers ----

        static readonly DateTimeOffset Recently = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(-2), TimeSpan.Zero);
        /// <summary>
        /// A fixed 2015 time, far older than any --maxage used here, from which the legacy
        /// documents and lines are timed. Recently, above, is midnight UTC two days before the run,
        /// so it falls within a 30-day --maxage.
        /// </summary>
        static readonly DateTimeOffset Legacy = new DateTimeOffset(2015, 3, 1, 10, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// CreateDirectory does nothing when the folder already exists, so repeated calls with one
        /// name, as Backup makes, share a folder.
        /// </summary>
        string Folder(string name)
        {
            var path = Path.Combine(root, name);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// An export folder holding two server tasks (one with a space id, one without) and their
        /// logs in the current line format, one of them in a subfolder of TaskLogs.
        /// </summary>
        string ExportFolderWithTasks()
        {
            // The GUID suffix gives every call its own folder, so one test can build two folders
            // with the same content.
            var folder = Folder("export-" + Guid.NewGuid().ToString("N"));
            WriteServerTask(folder, "ServerTasks-301", "Spaces-1", "Deploy Web");
            WriteServerTask(folder, "ServerTasks-302", null, "Deploy Api");
            WriteLines(Path.Combine(folder, "TaskLogs", "servertasks-301.txt"),
                CurrentLine("ServerTasks-301", "Deploying Web", Recently),
                CurrentLine("ServerTasks-301/step-1", "Step 1 done", Recently.AddMinutes(1), "detail"));
            // The Api log sits in TaskLogs/archive, one level below the Web log.
            WriteLines(Path.Combine(folder, "TaskLogs", "archive", "servertasks-302.txt"),
                CurrentLine("ServerTasks-302", "Deploying Api", Recently));
            return folder;
        }

        static void WriteServerTask(string folder, string id, string spaceId, string description)
        {
            // A current-format task document typed by $type. The log token is the lower-cased id,
            // the same form as the log file names.
            var task = new JObject
            {
                ["$type"] = "Octopus.Core.Model.ServerTasks.ServerTask, Octopus.Core",
                ["Id"] = id,
                ["Name"] = "Deploy",
                ["Description"] = description,
                ["Arguments"] = new JObject(),
                ["LogDifferentiationToken"] = id.ToLowerInvariant(),
                ["QueueTime"] = Recently,
                ["CompletedTime"] = Recently.AddMinutes(5),
            };
            // When spaceId is null the property is left out, not written as null.
            if (spaceId != null)
                task["SpaceId"] = spaceId;
            Directory.CreateDirectory(Path.Combine(folder, "ServerTasks"));
            File.WriteAllText(Path.Combine(folder, "ServerTasks", "system." + id + ".json"), task.ToString());
        }

        static void WriteLines(string path, params string[] lines)
        {
            // WriteAllLines ends every line with a line terminator, the last one included.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// One log line as the server writes it (LogEncoder).
        /// </summary>
        static string CurrentLine(string correlationId, string message, DateTimeOffset occurredAt, string detail = null, int? percent = null, string category = "Info")
        {
            var writer = new StringWriter();
            // Enum.Parse throws for a category name that ActivityLogEntryCategory lacks, so only
            // real categories can be passed here.
            var entry = new ActivityLogEntry(occurredAt, Enum.Parse<ActivityLogEntryCategory>(category), message, detail, percent);
            new LogEncoder().Encode(correlationId, entry, writer);
            // TrimEnd strips the encoder's trailing line break, so the result equals a line
            // returned by File.ReadAllLines in TaskLog.
            return writer.ToString().TrimEnd();
        }

        /// <summary>
        /// One line of a 2.x activity log: type ("L" or "P"), correlation id, time, category,
        /// group, message, then the detail ("L") or the percentage ("P").
        /// </summary>
        static string LegacyLine(string type, string correlationId, DateTimeOffset occurredAt, string category, string message, object last)
        {
            // Formatting.None keeps the array on one line. The group field is always the word
            // group, and a null last becomes a JSON null.
            return new JArray(type, correlationId, occurredAt, category, "group", message, last).ToString(Formatting.None);
        }

        string TaskId(string home, string description)
        {
            // Single throws unless exactly one task has this description, so each test keeps its
            // descriptions unique.
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
                return transaction.Query<ServerTask>().ToList().Single(t => t.Description == description).Id;
        }

        static int ServerTaskCount(string home)
        {
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
                return transaction.Query<ServerTask>().Count();
        }

        static string[] TaskLogFiles(string home)
        {
            // File names only, from all subfolders, sorted ordinally like LogFileNames. TaskLog
            // reads only from the top of TaskLogs, so the two together also pin where a file lies.
            return Directory.EnumerateFiles(Path.Combine(home, "TaskLogs"), "*", SearchOption.AllDirectories)
                .Select(Path.GetFileName)
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToArray();
        }

        static string[] LogFileNames(params string[] taskIds)
        {
            // For example, ServerTasks-301 gives servertasks-301.txt.
            return taskIds.Select(id => id.ToLowerInvariant() + ".txt").OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        static string[] TaskLog(string home, string taskId)
        {
            // ReadAllLines throws when the file is missing, which fails the test.
            return File.ReadAllLines(Path.Combine(home, "TaskLogs", taskId.ToLowerInvariant() + ".txt"));
        }

        static string NewMasterKey()
        {
            // 32 random bytes, Base64-encoded, the form --masterkey takes and Encrypt decodes.
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        }

        // ---- 2.x backup packages ----

        /// <summary>
        /// The documents of a 2.x server: no $type, the type named by the RavenDB metadata.
        /// </summary>
        static List<JObject> LegacyDocuments()
        {
            // The ids refer to each other, and the import must resolve them. The project names
            // projectgroups-31, lifecycles-21, its variable set and its deployment process, which
            // point back through OwnerId. The task and the artifact name projects-41 and
            // environments-11, and the artifact also names ServerTasks-101.
            return new List<JObject>
            {
                LegacyDocument("DeploymentEnvironments", "Octopus.Core.Model.Environments.DeploymentEnvironment", "environments-11",
                    new {Name = "Development"}),
                LegacyDocument("DeploymentEnvironments", "Octopus.Core.Model.Environments.DeploymentEnvironment", "environments-12",
                    new {Name = "Production"}),
                LegacyDocument("Lifecycles", "Octopus.Core.Model.Lifecycles.Lifecycle", "lifecycles-21", new
                {
                    Name = "Standard",
                    Phases = new object[]
                    {
                        new {Id = "phase-1", Name = "Test", AutomaticDeploymentTargets = new[] {"environments-11"}, OptionalDeploymentTargets = new string[0]},
                        new {Id = "phase-2", Name = "Live", AutomaticDeploymentTargets = new string[0], OptionalDeploymentTargets = new[] {"environments-12"}},
                    }
                }),
                LegacyDocument("ProjectGroups", "Octopus.Core.Model.Projects.ProjectGroup", "projectgroups-31",
                    new {Name = "Websites", Description = "Public sites"}),
                LegacyDocument("Projects", "Octopus.Core.Model.Projects.Project", "projects-41", new
                {
                    Name = "Web",
                    ProjectGroupId = "projectgroups-31",
                    LifecycleId = "lifecycles-21",
                    VariableSetId = "variableset-projects-41",
                    DeploymentProcessId = "deploymentprocess-projects-41",
                }),
                LegacyDocument("VariableSets", "Octopus.Core.Model.Variables.VariableSet", "variableset-projects-41", new
                {
                    OwnerId = "projects-41",
                    Variables = new[] {new {Id = "variable-1", Name = "Greeting", Value = "Hello", Type = "String"}},
                }),
                LegacyDocument("DeploymentProcesses", "Octopus.Core.Model.Projects.DeploymentProcess", "deploymentprocess-projects-41",
                    new {OwnerId = "projects-41", Steps = new object[0]}),
                LegacyDocument("ServerTasks", "Octopus.Core.Model.Tasks.ServerTask", "ServerTasks-101", new
                {
                    Name = "Deploy",
                    Description = "Deploy Web release 1.0.0 to Development",
                    ProjectId = "projects-41",
                    EnvironmentId = "environments-11",
                    Arguments = new {},
                    QueueTime = Legacy,
                    CompletedTime = Legacy.AddMinutes(3),
                }),
                LegacyDocument("Artifacts", "Octopus.Core.Model.Artifacts.Artifact", "artifacts-51", new
                {
                    Filename = "output.log",
                    Created = Legacy.AddMinutes(2),
                    ServerTaskId = "ServerTasks-101",
                    ProjectId = "projects-41",
                    EnvironmentId = "environments-11",
                }),
            };
        }

        static JObject LegacyServerTask(string id, string description, DateTimeOffset completed)
        {
            // A health task with no project or environment, queued one minute before it completed.
            return LegacyDocument("ServerTasks", "Octopus.Core.Model.Tasks.ServerTask", id, new
            {
                Name = "Health",
                Description = description,
                Arguments = new {},
                QueueTime = completed.AddMinutes(-1),
                CompletedTime = completed,
            });
        }

        static JObject LegacyDocument(string entityName, string clrType, string id, object body)
        {
            // The body gets no $type. Its Id and the @metadata block, with the entity name, the
            // CLR type with the assembly name appended, and @id, carry its identity and type.
            var document = JObject.FromObject(body);
            document["Id"] = id;
            document["@metadata"] = new JObject
            {
                ["Raven-Entity-Name"] = entityName,
                ["Raven-Clr-Type"] = clrType + ", Octopus.Core",
                ["@id"] = id,
            };
            return document;
        }

        /// <summary>
        /// The artifact's file, keyed by the artifact's id as 2.x stored it.
        /// </summary>
        static List<JObject> LegacyAttachments(string masterKey)
        {
            return new List<JObject>
            {
                new JObject
                {
                    // The key equals the artifact document's id. The content is encrypted like the
                    // package parts and then Base64-encoded into the smuggler JSON.
                    ["Key"] = "artifacts-51",
                    ["Data"] = Convert.ToBase64String(Encrypt(masterKey, Encoding.UTF8.GetBytes("Deployment output"))),
                },
            };
        }

        static string[] LegacyActivityLogs()
        {
            // One block for ServerTasks-101: two L lines, one with a detail and one without, and a
            // P line whose last field is the percentage 50.
            return new[]
            {
                "%%ServerTasks-101.txt%%",
                LegacyLine("L", "ServerTasks-101/deploy", Legacy, "Info", "Deploying Web", "to Development"),
                LegacyLine("P", "ServerTasks-101/deploy", Legacy.AddMinutes(1), "Info", "Halfway", 50),
                LegacyLine("L", "ServerTasks-101/deploy", Legacy.AddMinutes(2), "Highlight", "Deployed", null),
            };
        }

        /// <summary>
        /// Writes a 2.x backup package: an OPC package whose parts are encrypted with the master
        /// key (the initialization vector, then the ciphertext): the key check, the RavenDB
        /// smuggler dump (gzipped JSON) and, when given, the activity logs (gzipped lines).
        /// </summary>
        string Backup(string masterKey, IEnumerable<JObject> documents, IEnumerable<JObject> attachments, string[] activityLogs,
            string keyCheck = "Works on my machine")
        {
            var path = Path.Combine(Folder("backups"), Guid.NewGuid().ToString("N") + ".octobak");
            // The RavenDB smuggler dump: no indexes, the documents, and the attachments.
            var smuggler = new JObject
            {
                ["Indexes"] = new JArray(),
                ["Docs"] = new JArray(documents),
                ["Attachments"] = new JArray(attachments),
            };
            // FileMode.Create overwrites any file at the path. Disposing the package at the end of
            // the block finishes the file before the path is returned.
            using (var package = Package.Open(path, FileMode.Create))
            {
                if (keyCheck != null)
                    AddPart(package, "/masterkeycheck.txt", Encrypt(masterKey, Encoding.UTF8.GetBytes(keyCheck)));
                AddPart(package, "/smuggler.json", Encrypt(masterKey, Gzip(smuggler.ToString(Formatting.None))));
                // The lines are joined with \n, so each header and log line is its own line once
                // decompressed.
                if (activityLogs != null)
                    AddPart(package, "/activitylogs_complete.xml", Encrypt(masterKey, Gzip(string.Join("\n", activityLogs))));
            }
            return path;
        }

        static void AddPart(Package package, string name, byte[] content)
        {
            // Parts are stored uncompressed; the smuggler dump and activity logs are gzipped
            // before encryption instead.
            var part = package.CreatePart(new Uri(name, UriKind.Relative), "application/octet-stream", CompressionOption.NotCompressed);
            using (var stream = part.GetStream())
                stream.Write(content, 0, content.Length);
        }

        static byte[] Encrypt(string masterKey, byte[] plaintext)
        {
            // The Salt is written first, then the ciphertext; the summary above calls the Salt the
            // initialization vector.
            var encrypted = new MasterKeyEncryption(Convert.FromBase64String(masterKey)).ToCiphertext(plaintext);
            return encrypted.Salt.Concat(encrypted.Ciphertext).ToArray();
        }

        static byte[] Gzip(string text)
        {
            using (var buffer = new MemoryStream())
            {
                // The GZipStream must be disposed before ToArray so that its final block and
                // footer reach the buffer.
                using (var gzip = new GZipStream(buffer, CompressionLevel.Optimal))
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    gzip.Write(bytes, 0, bytes.Length);
                }
                return buffer.ToArray();
            }
        }
    }
}
