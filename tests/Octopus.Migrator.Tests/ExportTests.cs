/*
 * Runs the migrator's export command end to end. Each test imports the ExportFolder that sits
 * beside this source file into a fresh home under a per-instance temporary root. It then exports
 * that home and either inspects the folder written or imports it again into a second home.
 * Documents turns every table into sorted JSON with ids swapped for content hashes, so two homes
 * filled separately compare document by document whatever ids each assigned. Every run goes
 * through MigratorConsole.Run, which captures console output, and Dispose deletes the root with
 * everything the test wrote.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Nevermore;
using Nevermore.Contracts;
using Newtonsoft.Json.Linq;
using Octopus.Core.Configuration;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Variables;
using Xunit;

using static Octopus.Migrator.Tests.MigratorConsole;

namespace Octopus.Migrator.Tests
{
    /// <summary>
    /// The full export through the migrator's start, on a home filled from the hand-written export
    /// folder, and the import of that export into a new home.
    /// </summary>
    [Collection(nameof(MigratorConsole))]
    public class ExportTests : IDisposable
    {
        /// <summary>
        /// Every import and export run in this class passes this password, so an export can be
        /// imported again with the same one.
        /// </summary>
        const string Password = "migrator";
        /// <summary>
        /// A new GUID per instance gives each test its own root, because xUnit builds a new class
        /// instance for each test case.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit calls this after each test; the existence check covers a test that failed before
        /// writing anything, and the recursive delete removes homes and outputs alike.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        [Fact]
        public void ExportWritesEveryDocumentOfTheHomeInTheFolderLayout()
        {
            // The export needs a filled home, so the source folder is imported into one first.
            var home = Imported("home", SourceFolder());
            var output = Path.Combine(root, "out");

            var run = Run("export", "--home", home, "--directory", output, "--password", Password);

            Assert.Equal(0, run.ExitCode);
            // Expects a summary line of two spaces, 'Created', a run of dots and a count; (?m)
            // lets ^ and $ match at each line rather than only at the ends of the whole output.
            Assert.Matches(@"(?m)^  Created\.+\d+$", run.Output);
            // The export's top-level folders must equal the source folder's, minus TaskLogs; both
            // sides are sorted so the order the file system returns doesn't matter.
            Assert.Equal(Directory.GetDirectories(SourceFolder()).Select(Path.GetFileName).Where(d => d != "TaskLogs").OrderBy(d => d),
                Directory.GetDirectories(output).Select(Path.GetFileName).OrderBy(d => d));
            // Spot checks of the layout: per-project files under space id and name, a script
            // extracted from the deployment process to its own .sh file, a release and its library
            // set snapshot, and an attachment written as a plain file.
            foreach (var file in new[]
            {
                "metadata.json", "Projects/Spaces-1.Web/Web.json", "Projects/Spaces-1.Web/Web-VariableSet.json",
                "Projects/Spaces-1.Web/Web-DeploymentProcess.json", "Projects/Spaces-1.Web/Web - Smoke test - Check health - Script.sh",
                "Channels/Spaces-1.Web/Hotfix.json", "Releases/Spaces-1.Web/Default/1.0.0/release.json",
                "Releases/Spaces-1.Web/LibraryVariableSetSnapshots/Shared Settings-variable-set-snapshot-v1.json",
                "Tenants/Spaces-2.Globex/Globex.json", "LibraryVariableSets/Spaces-2.Ops Settings-VariableSet.json",
                "Configuration/server.json", "Attachments/Spaces-1.attachments/projects-1/logo"
            })
                Assert.True(File.Exists(Path.Combine(output, file)), file);
            // All exported JSON is joined into one string, so each sensitive value can be searched
            // for in every file at once.
            var text = string.Concat(Directory.GetFiles(output, "*.json", SearchOption.AllDirectories).Select(File.ReadAllText));
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                // Sensitive values are read back from the home itself; NotEmpty keeps the
                // following check from passing vacuously when the source holds none.
                var sensitive = transaction.Query<VariableSet>().ToList().SelectMany(s => s.Variables).Where(v => v.IsSensitive).ToList();
                Assert.NotEmpty(sensitive);
                Assert.All(sensitive, v => Assert.DoesNotContain(v.Value, text));
                // The export must record exactly one BackupCompleted event, and its message must
                // end with the output path.
                Assert.Single(transaction.Query<Event>().ToList(), e => e.Category == EventCategory.BackupCompleted && e.Message.EndsWith(output));
            }
        }

        /// <summary>
        /// Each --inline-scripts mode decides where scripts go: CopyToFiles writes .sh files and
        /// keeps the scripts inline, ExtractToFiles writes files only, and LeaveInline keeps them
        /// inline only.
        /// </summary>
        [Theory]
        [InlineData("CopyToFiles", true, true)]
        [InlineData("ExtractToFiles", true, false)]
        [InlineData("LeaveInline", false, true)]
        public void TheExportImportsBackIntoANewHomeWithEveryDocumentAndReference(string inlineScripts, bool scriptFiles, bool scriptsInline)
        {
            var first = Imported("first", SourceFolder());
            // Adds documents the folder lacks, so those tables also make the round trip, plus a
            // step name that can't be used as a file name.
            AddWhatTheFolderLacks(first);
            var output = Path.Combine(root, "out");
            Assert.Equal(0, Run("export", "--home", first, "--directory", output, "--password", Password, "--inline-scripts", inlineScripts).ExitCode);

            Assert.Equal(scriptFiles, Directory.GetFiles(Path.Combine(output, "Projects"), "*.sh", SearchOption.AllDirectories).Any());
            // Whether scripts stay inline is judged by a fragment of a script body still being
            // present in the process JSON.
            Assert.Equal(scriptsInline, File.ReadAllText(Path.Combine(output, "Projects/Spaces-1.Web/Web-DeploymentProcess.json")).Contains("curl -fsS"));

            // Importing the export into a second home gives it ids of its own, which is why the
            // comparison below goes through Documents.
            var second = Imported("second", output);
            var before = Documents(first);
            var after = Documents(second);
            // Documents only holds tables that have at least one document, so this compares the
            // sets of non-empty tables.
            Assert.Equal(before.Keys.OrderBy(k => k), after.Keys.OrderBy(k => k));
            // Lists hold sorted, relabelled JSON, so equal content gives equal sequences even when
            // the two homes chose different ids.
            foreach (var table in before.Keys.Where(t => t != "Event"))
                Assert.True(before[table].SequenceEqual(after[table]), table);
            // The new home also holds the audit event of its own import.
            Assert.Equal(before["Event"].Count + 1, after["Event"].Count);
            // Except is set-based, so this checks that every event text of the first home also
            // appears in the second.
            Assert.Empty(before["Event"].Except(after["Event"]));
            // Attachments are compared as sorted contents, independent of the paths and ids they
            // are stored under.
            Assert.Equal(Attachments(first), Attachments(second));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AFolderThatIsNotEmptyIsKeptWithAWarningUnlessCleaned(bool clean)
        {
            // The output folder already exists and holds a stray file before the export runs.
            var output = Path.Combine(root, "out");
            Directory.CreateDirectory(output);
            File.WriteAllText(Path.Combine(output, "stray.txt"), "stray");

            var run = Run(new[] {"export", "--home", Path.Combine(root, "home"), "--directory", output, "--password", Password}
                .Concat(clean ? new[] {"--clean"} : new string[0]).ToArray());

            Assert.Equal(0, run.ExitCode);
            // Without --clean the export still succeeds but warns on standard error and keeps the
            // stray file; with it, the file is gone and no warning appears.
            Assert.Equal(!clean, run.Error.Contains("Output directory is not empty, this may have unintended consequences"));
            Assert.Equal(!clean, File.Exists(Path.Combine(output, "stray.txt")));
            // metadata.json shows that the export was written in both cases.
            Assert.True(File.Exists(Path.Combine(output, "metadata.json")));
        }

        // ---- Helpers ----

        static string SourceFolder([CallerFilePath] string thisFile = null)
        {
            // CallerFilePath supplies the path this file had when compiled, so the folder is found
            // beside it in the source tree rather than in the build output.
            return Path.Combine(Path.GetDirectoryName(thisFile), "ExportFolder");
        }

        /// <summary>
        /// Imports the folder into a new home named under root and returns its path; a nonzero exit
        /// code fails the test at once.
        /// </summary>
        string Imported(string name, string folder)
        {
            var home = Path.Combine(root, name);
            Assert.Equal(0, Run("import", "--home", home, "--directory", folder, "--password", Password).ExitCode);
            return home;
        }

        /// <summary>
        /// Every document of the home, by table, as sorted JSON texts in which each id (the
        /// document's own and those it refers to) is replaced by a label made from the content of
        /// the document it names, three references deep: two homes compare ids aside.
        /// </summary>
        static Dictionary<string, List<string>> Documents(string home)
        {
            // Collected across all tables first, because a label for one id depends on documents
            // in other tables.
            var documents = new List<(string Table, string Id, string Json)>();
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                // Several maps can share one table; only the first map of each table is read, so
                // no table's documents are listed twice.
                foreach (var map in DocumentMaps.All().GroupBy(m => m.TableName).Select(g => g.First()))
                {
                    // Query<T> is generic, so it is called by reflection with the map's document
                    // type; ToList is found the same way on the query's runtime type.
                    var query = typeof(IRelationalTransaction).GetMethod("Query").MakeGenericMethod(map.Type).Invoke(transaction, null);
                    foreach (IId document in (IEnumerable)query.GetType().GetMethod("ToList").Invoke(query, null))
                        documents.Add((map.TableName, document.Id, JObject.FromObject(document).ToString()));
                }
            }
            // In the starting round each id is labelled with just its table name; ids match
            // without regard to case.
            var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var document in documents)
                labels.TryAdd(document.Id, document.Table);
            // Each round hashes every document after swapping ids for the previous round's labels,
            // so labels reach content three references away; a release naming Projects-1 first
            // shows that project's table name, then '#' plus the first 16 hex digits of the
            // SHA-256 of the project's relabelled JSON.
            for (var depth = 0; depth < 3; depth++)
            {
                var next = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // TryAdd keeps the first label when two documents share an id.
                foreach (var document in documents)
                    next.TryAdd(document.Id, "#" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Relabel(document.Json, labels)))).Substring(0, 16));
                labels = next;
            }
            // Final labels replace every id; ordinal sorting within each table makes the result
            // independent of query order.
            return documents.GroupBy(d => d.Table).ToDictionary(g => g.Key, g => g.Select(d => Relabel(d.Json, labels)).OrderBy(j => j, StringComparer.Ordinal).ToList());
        }

        /// <summary>Replaces ids, whole ("feeds-builtin") or inside a longer value ("attachments/Projects-1/logo").</summary>
        static string Relabel(string json, IDictionary<string, string> labels)
        {
            // The outer pattern matches hyphenated tokens; a token that is a known id is swapped
            // whole, otherwise each letters-hyphen-digits piece inside it is swapped, so
            // 'Spaces-1-Projects-1' becomes two labels joined by a hyphen, and unknown pieces stay
            // as they are.
            return Regex.Replace(json, @"[A-Za-z][A-Za-z0-9]*(-[A-Za-z0-9]+)+", m => labels.TryGetValue(m.Value, out var label) ? label
                : Regex.Replace(m.Value, @"[A-Za-z]+-\d+", n => labels.TryGetValue(n.Value, out var inner) ? inner : n.Value));
        }

        /// <summary>
        /// Two of each document type that the hand-written folder does not hold, and a script step
        /// whose name can't be a file name as it stands, with a custom script.
        /// </summary>
        static void AddWhatTheFolderLacks(string home)
        {
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                foreach (var template in transaction.Query<ActionTemplate>().ToList())
                {
                    // One older version per template, linked back to the template, plus a
                    // community template and a proxy, so each of those tables holds documents.
                    transaction.Insert(new ActionTemplateVersion {Name = template.Name, SpaceId = template.SpaceId, Version = template.Version - 1, ActionType = template.ActionType, LatestActionTemplateId = template.Id});
                    transaction.Insert(new CommunityActionTemplate {Name = "Community " + template.Name});
                    transaction.Insert(new Proxy {Name = "Proxy for " + template.Name, SpaceId = template.SpaceId});
                }
                foreach (var user in transaction.Query<User>().ToList())
                    transaction.Insert(new ApiKey {UserId = user.Id, ApiKeyHashed = "hashed-" + user.Username});
                // Single fails the test unless exactly one Web project and exactly one 'Check
                // health' action exist.
                var process = transaction.Load<DeploymentProcess>(transaction.Query<Project>().ToList().Single(p => p.Name == "Web").DeploymentProcessId);
                var action = process.Steps.SelectMany(s => s.Actions).Single(a => a.Name == "Check health");
                // A colon and a slash can't appear in a file name as they stand, so an extracted
                // script needs a name derived some other way.
                action.Name = "Check: health/ready";
                // A property under the custom scripts prefix gives the action a second script for
                // the export to handle.
                action.Properties[SpecialVariables.Action.CustomScripts.Prefix + "PreDeploy.sh"] = new PropertyValue("echo pre-deploy");
                transaction.Update(process);
                transaction.Commit();
            }
        }

        static IEnumerable<string> Attachments(string home)
        {
            // Reads every file under the home's Attachments folder as text and sorts the contents,
            // so homes compare by content, not by path.
            return Directory.GetFiles(Path.Combine(home, "Attachments"), "*", SearchOption.AllDirectories).Select(File.ReadAllText).OrderBy(t => t);
        }
    }
}
