/*
 * Runs partial-export end to end against one shared source home and checks which folders and files
 * a given selection writes. Selections can name projects, project groups, a release range and
 * ignore flags. SourceHome, an xUnit class fixture, builds that home once per class: it imports
 * the ExportFolder found above the build output, then a small folder adding releases 1.2.0 and
 * 2.0.0 of Web. Each test writes under its own temporary root, and some import the result into a
 * new home to check what arrives. Names lists a folder's entries in ordinal order, returning
 * nothing for an absent folder, so a missing folder compares as empty.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Tenants;
using Xunit;

using static Octopus.Migrator.Tests.MigratorConsole;

namespace Octopus.Migrator.Tests
{
    /// <summary>
    /// partial-export through the migrator's start, from a home filled from the shared ExportFolder
    /// plus two more releases of Web (1.2.0, 2.0.0).
    /// </summary>
    [Collection(nameof(MigratorConsole))]
    public class PartialExportTests : IClassFixture<PartialExportTests.SourceHome>, IDisposable
    {
        /// <summary>
        /// The source home was imported with this password, so partial-export and the later imports
        /// must pass it too.
        /// </summary>
        const string Password = "migrator";
        /// <summary>
        /// A separate GUID root per test instance, distinct from the fixture's root, so this
        /// class's Dispose never touches the shared home.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "partialexport-" + Guid.NewGuid().ToString("N"));
        readonly string source;

        /// <summary>
        /// xUnit hands the same SourceHome instance to every test of the class.
        /// </summary>
        public PartialExportTests(SourceHome sourceHome)
        {
            source = sourceHome.Home;
        }

        /// <summary>
        /// Removes only this test's root; the shared home lives until the fixture itself is
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        // ---- The job ----

        [Fact]
        public void PartialExportOfAProjectWritesItAndWhatItUsesAndImportsIntoANewHome()
        {
            var output = Path.Combine(root, "out");
            // Selecting Web alone must pull in what it uses: its group, environments, machines,
            // worker, account, template, feed, library set and tenant.
            Assert.Equal(0, Run("partial-export", "--home", source, "--directory", output, "--password", Password, "--project", "Web").ExitCode);

            Assert.Equal(new[] {"Spaces-1.Web"}, Names(output, "Projects"));
            Assert.Equal(new[] {"Spaces-1.Default Project Group.json"}, Names(output, "ProjectGroups"));
            Assert.Equal(new[] {"Spaces-1.Development.json", "Spaces-1.Production.json"}, Names(output, "Environments"));
            Assert.Equal(new[] {"Spaces-1.web-01.json"}, Names(output, "Machines"));
            Assert.Equal(new[] {"Spaces-1.worker-01.json"}, Names(output, "Workers"));
            Assert.Equal(new[] {"Spaces-1.Azure Production.json"}, Names(output, "Accounts"));
            Assert.Equal(new[] {"Spaces-1.Notify Slack.json"}, Names(output, "ActionTemplates"));
            Assert.Equal(new[] {"Spaces-1.Built-in Package Repository.json"}, Names(output, "Feeds"));
            Assert.Equal(new[] {"Spaces-1.Shared Settings-VariableSet.json", "Spaces-1.Shared Settings.json"}, Names(output, "LibraryVariableSets"));
            Assert.Equal(new[] {"Spaces-1.Acme"}, Names(output, "Tenants"));
            // Exactly one deployment of Web is written.
            Assert.Single(Names(output, "Deployments", "Spaces-1.Web"));
            // Certificates are checked by count only.
            Assert.Equal(2, Names(output, "Certificates").Length);
            // No Spaces folder is written for Web's space, unlike Ops Scheduler's space in the
            // test further down.
            Assert.False(Directory.Exists(Path.Combine(output, "Spaces")));

            var home = NewHome();
            Assert.Equal(0, Run("import", "--home", home, "--directory", output, "--password", Password).ExitCode);
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                Assert.Equal("Web", transaction.Query<Project>().ToList().Single().Name);
                // With no --releases given, all three versions of Web are exported, the same
                // result as 'all'.
                Assert.Equal(new[] {"1.0.0", "1.2.0", "2.0.0"}, transaction.Query<Release>().ToList().Select(r => r.Version).OrderBy(v => v));
                Assert.Single(transaction.Query<Deployment>().ToList());
                Assert.Equal("Acme", transaction.Query<Tenant>().ToList().Single().Name);
            }
        }

        // ---- Selection rules ----

        [Theory]
        [InlineData(new[] {"--projectgroup", "Ops Services", "--project", "ops scheduler"}, new[] {"Spaces-2.Ops Scheduler"})]
        [InlineData(new[] {"--projectgroup", "Ops Services", "--project", "Web"}, new[] {"Spaces-1.Web", "Spaces-2.Ops Scheduler"})]
        public void ProjectsAreSelectedByGroupAndByNameEachOnce(string[] selection, string[] projectFolders)
        {
            var output = Path.Combine(root, "out");
            // The first case finds 'ops scheduler' despite its case and lists it once though its
            // group selects it too; the second joins the group's project with Web from another
            // space.
            Assert.Equal(0, Run(new[] {"partial-export", "--home", source, "--directory", output, "--password", Password}.Concat(selection).ToArray()).ExitCode);

            Assert.Equal(projectFolders, Names(output, "Projects"));
        }

        /// <summary>
        /// Ranges are 'all', 'none', one exact version, or 'from..to' with both ends included:
        /// 1.0.0..1.2.0 yields 1.0.0 and 1.2.0 but not 2.0.0.
        /// </summary>
        [Theory]
        [InlineData("all", new[] {"1.0.0", "1.2.0", "2.0.0"})]
        [InlineData("none", new string[0])]
        [InlineData("1.2.0", new[] {"1.2.0"})]
        [InlineData("1.0.0..1.2.0", new[] {"1.0.0", "1.2.0"})]
        public void ReleasesAreSelectedByTheRange(string releases, string[] versions)
        {
            var output = Path.Combine(root, "out");
            Assert.Equal(0, Run("partial-export", "--home", source, "--directory", output, "--password", Password, "--project", "Web", "--releases", releases).ExitCode);

            Assert.Equal(versions, Names(output, "Releases", "Spaces-1.Web", "Default"));
            // A Deployments folder appears only when 1.0.0 is exported, since only that release
            // has a deployment in the source home.
            Assert.Equal(versions.Contains("1.0.0"), Directory.Exists(Path.Combine(output, "Deployments")));
        }

        /// <summary>
        /// Each ignore flag must drop its folders while Web is still exported; --ignore-history
        /// drops releases and deployments, and --ignore-machines also drops workers and machine
        /// policies.
        /// </summary>
        [Theory]
        [InlineData("--ignore-history", new[] {"Releases", "Deployments"})]
        [InlineData("--ignore-deployments", new[] {"Deployments"})]
        [InlineData("--ignore-tenants", new[] {"Tenants"})]
        [InlineData("--ignore-certificates", new[] {"Certificates"})]
        [InlineData("--ignore-machines", new[] {"Machines", "Workers", "MachinePolicys"})]
        public void IgnoreFlagsLeaveOutTheirDocuments(string flag, string[] missingFolders)
        {
            var output = Path.Combine(root, "out");
            Assert.Equal(0, Run("partial-export", "--home", source, "--directory", output, "--password", Password, "--project", "Web", flag).ExitCode);

            // With a predicate, DoesNotContain passes only when none of the listed folders exists.
            Assert.DoesNotContain(missingFolders, f => Directory.Exists(Path.Combine(output, f)));
            Assert.Equal(new[] {"Spaces-1.Web"}, Names(output, "Projects"));
        }

        [Theory]
        [InlineData(new[] {"--project", "Web", "--project", "Nope"}, "The following projects were not found: 'Nope'")]
        [InlineData(new[] {"--projectgroup", "Nope"}, "The following project groups were not found: 'Nope'")]
        [InlineData(new[] {"--project", "Web", "--releases", "9.9.9"}, "Couldn't find a release of the project 'Web' with the exact version '9.9.9'.")]
        public void UnknownNamesAndAMissingVersionAreRefusedBeforeAnythingIsWritten(string[] selection, string message)
        {
            // Unknown project or group names and a missing exact version must end with exit code 1
            // and the message before metadata.json is written.
            var output = Path.Combine(root, "out");
            var run = Run(new[] {"partial-export", "--home", source, "--directory", output, "--password", Password}.Concat(selection).ToArray());

            Assert.Equal(1, run.ExitCode);
            // Trim removes the trailing newline, so the whole of standard error must equal the
            // message.
            Assert.Equal(message, run.Error.Trim());
            Assert.False(File.Exists(Path.Combine(output, "metadata.json")));
        }

        [Fact]
        public void ANonDefaultSpaceGetsItsDefaultsAndTwoBuiltInFeedsWithTheirOwnIds()
        {
            var output = Path.Combine(root, "out");
            // Ops Scheduler lives in Spaces-2, so the export must also write that space and its
            // default pool, lifecycle, group, teams, role, machine policy and feeds.
            Assert.Equal(0, Run("partial-export", "--home", source, "--directory", output, "--password", Password, "--project", "Ops Scheduler").ExitCode);

            Assert.Equal(new[] {"system.Operations.json"}, Names(output, "Spaces"));
            Assert.Contains("Spaces-2.Default Worker Pool.json", Names(output, "WorkerPools"));
            Assert.Contains("Spaces-2.Default Lifecycle.json", Names(output, "Lifecycles"));
            Assert.Contains("Spaces-2.Default Project Group.json", Names(output, "ProjectGroups"));
            Assert.Equal(new[] {"Spaces-2.Space Managers.json", "system.Octopus Administrators.json"}, Names(output, "Teams"));
            Assert.Equal("userroles-spacemanager", (string)Json(output, "ScopedUserRoles", "Spaces-2.ScopedUserRoles-0.json")["UserRoleId"]);
            var policy = Json(output, "MachinePolicys", "Spaces-2.Default Machine Policy.json");
            // The default machine policy must carry a health check script body.
            Assert.Contains("Write-Warning", (string)policy.SelectToken("MachineHealthCheckPolicy.TentacleEndpointHealthCheckPolicy.ScriptBody"));
            var feeds = Names(output, "Feeds").Select(f => Json(output, "Feeds", f)).ToList();
            Assert.Equal(new[] {"BuiltIn", "OctopusProject"}, feeds.Select(f => (string)f["FeedType"]));
            // Two distinct Id values show that the two feeds don't collide on one id.
            Assert.Equal(2, feeds.Select(f => (string)f["Id"]).Distinct().Count());

            var home = NewHome();
            Assert.Equal(0, Run("import", "--home", home, "--directory", output, "--password", Password).ExitCode);
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                var space = transaction.Query<Space>().ToList().Single(s => s.Name == "Operations");
                // After import the new space holds both feeds and the only project.
                Assert.Equal(2, transaction.Query<Feed>().ToList().Count(f => f.SpaceId == space.Id));
                Assert.Equal(space.Id, transaction.Query<Project>().ToList().Single().SpaceId);
            }
        }

        // ---- Helpers ----

        string NewHome()
        {
            // One fixed path under this test's root, so a test that calls it twice gets the same
            // home.
            return Path.Combine(root, "new");
        }

        static string[] Names(string directory, params string[] path)
        {
            // Joins the directory with the path parts, then returns file and folder names in
            // ordinal order, or an empty array when the folder is absent.
            var folder = Path.Combine(new[] {directory}.Concat(path).ToArray());
            return Directory.Exists(folder)
                ? Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray()
                : new string[0];
        }

        static JObject Json(string directory, string folder, string file)
        {
            // Parses one exported file so a test can read its fields.
            return JObject.Parse(File.ReadAllText(Path.Combine(directory, folder, file)));
        }

        /// <summary>
        /// Creates the directory, writes each name and JSON pair into it, and returns the directory
        /// so it can be passed straight to an import.
        /// </summary>
        static string Write(string directory, params (string Name, string Json)[] files)
        {
            Directory.CreateDirectory(directory);
            foreach (var file in files)
                File.WriteAllText(Path.Combine(directory, file.Name), file.Json);
            return directory;
        }

        /// <summary>
        /// The source home, filled once: the shared ExportFolder, then a small folder with two more
        /// releases of Web (matched to Web and its channel by name).
        /// </summary>
        public class SourceHome : IDisposable
        {
            /// <summary>
            /// Kept apart from the per-test roots so that no test's Dispose deletes the shared
            /// home.
            /// </summary>
            readonly string root = Path.Combine(Path.GetTempPath(), "partialexport-source-" + Guid.NewGuid().ToString("N"));

            public SourceHome()
            {
                Home = Path.Combine(root, "home");
                // Walks up from the build output until it reaches the folder holding the test
                // project file, where ExportFolder lies.
                var project = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(project.FullName, "Octopus.Migrator.Tests.csproj")))
                    project = project.Parent;
                Assert.Equal(0, Run("import", "--home", Home, "--directory", Path.Combine(project.FullName, "ExportFolder"), "--password", Password).ExitCode);

                // Carries Web and its Default channel together with the two releases, so the
                // releases have the project and channel they refer to.
                var extra = Write(Path.Combine(root, "extra"),
                    ("web.json", "{ \"$type\": \"Octopus.Core.Model.Projects.Project, Octopus.Core\", \"Id\": \"Projects-1\", \"Name\": \"Web\", \"SpaceId\": \"Spaces-1\" }"),
                    ("channel.json", "{ \"$type\": \"Octopus.Core.Model.Projects.Channel, Octopus.Core\", \"Id\": \"Channels-1\", \"Name\": \"Default\", \"SpaceId\": \"Spaces-1\", \"ProjectId\": \"Projects-1\" }"),
                    ("release-1.2.0.json", Release("Releases-12", "1.2.0", "2024-06-01")),
                    ("release-2.0.0.json", Release("Releases-20", "2.0.0", "2024-07-01")));
                // The second import into the same home adds the releases beside the 1.0.0 already
                // there.
                Assert.Equal(0, Run("import", "--home", Home, "--directory", extra, "--password", Password).ExitCode);
            }

            public string Home { get; }

            static string Release(string id, string version, string assembled)
            {
                // Builds a release of Web on channel Channels-1 with the given id, version and
                // assembled date, and an empty package list.
                return "{ \"$type\": \"Octopus.Core.Model.Projects.Release, Octopus.Core\", \"Id\": \"" + id + "\", \"SpaceId\": \"Spaces-1\", \"ProjectId\": \"Projects-1\", " +
                       "\"ChannelId\": \"Channels-1\", \"Version\": \"" + version + "\", \"Assembled\": \"" + assembled + "T09:00:00+00:00\", \"SelectedPackages\": [] }";
            }

            /// <summary>
            /// xUnit calls this once all tests of the class have run, removing the shared home.
            /// </summary>
            public void Dispose()
            {
                if (Directory.Exists(root))
                    Directory.Delete(root, true);
            }
        }
    }
}
