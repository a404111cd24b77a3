using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nevermore;
using Octopus.Core.Configuration;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.WebPortal;
using Xunit;

using static Octopus.Migrator.Tests.MigratorConsole;

namespace Octopus.Migrator.Tests
{
    /// <summary>
    /// The import of an export folder through the migrator's start: the sample folder
    /// ExportFolder (password "migrator"), and copies of it with a change each test makes.
    /// </summary>
    [Collection(nameof(MigratorConsole))]
    public class ImportTests : IDisposable
    {
        const string Password = "migrator";
        /// <summary>
        /// Tests never write into the sample folder. Every change is made to a Copy under root.
        /// </summary>
        static readonly string ExportFolder = FindExportFolder();
        readonly string root = Path.Combine(Path.GetTempPath(), "import-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        // ---- The job ----

        [Fact]
        public void ImportOfTheExportFolderStoresEveryDocumentWithItsReferencesRemapped()
        {
            var home = Path.Combine(root, "home");

            var run = Import(home, ExportFolder);

            Assert.Equal(0, run.ExitCode);
            // No "Error" status appears in the summary.
            Assert.DoesNotContain("Error", Report(run.Output).Keys);
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                var operations = Named<Space>(transaction, "Operations");
                var scheduler = Named<Project>(transaction, "Ops Scheduler");
                Assert.Equal(operations.Id, scheduler.SpaceId);
                Assert.Equal(Named<ProjectGroup>(transaction, "Ops Services").Id, scheduler.ProjectGroupId);

                var web = Named<Project>(transaction, "Web");
                Assert.Equal(Named<Lifecycle>(transaction, "Default Lifecycle").Id, web.LifecycleId);
                Assert.Equal(new[] {Named<LibraryVariableSet>(transaction, "Shared Settings").Id}, web.IncludedLibraryVariableSetIds);
                // The key is kept as written, and the file lands under the home's
                // Attachments/attachments, not under the export's Spaces-1.attachments.
                Assert.Equal("attachments/projects-1/logo", web.LogoAttachmentKey);
                Assert.Equal(File.ReadAllBytes(Path.Combine(ExportFolder, "Attachments", "Spaces-1.attachments", "projects-1", "logo")),
                    File.ReadAllBytes(Path.Combine(home, "Attachments", "attachments", "projects-1", "logo")));

                var release = transaction.Query<Release>().ToList().Single(r => r.ProjectId == web.Id);
                // The release time keeps its two-hour offset and is not converted.
                Assert.Equal(TimeSpan.FromHours(2), release.Assembled.Offset);
                var deployment = transaction.Query<Deployment>().ToList().Single(d => d.Name == "Deploy to Development");
                Assert.Equal(release.Id, deployment.ReleaseId);
                Assert.Equal(Named<DeploymentEnvironment>(transaction, "Development").Id, deployment.EnvironmentId);
                Assert.Equal(Named<Tenant>(transaction, "Acme").Id, deployment.TenantId);

                var variables = transaction.Load<VariableSet>(web.VariableSetId).Variables;
                // With the right password the sensitive value is stored readable again.
                Assert.Equal("s3cr3t-db-password", variables.Single(v => v.Name == "DbPassword").Value);
                // An account variable holds the account's id, so it must follow the account's new
                // id.
                Assert.Equal(Named<Account>(transaction, "Azure Production").Id, variables.Single(v => v.Name == "Azure").Value);
                // The date text keeps its +05:30 offset exactly as in the folder.
                Assert.Equal("2024-05-04T22:00:00+05:30", variables.Single(v => v.Name == "MaintenanceWindow").Value);
            }
        }

        // ---- Identity matching ----

        [Fact]
        public void ImportingAgainWithoutOverwriteSkipsEveryDocument()
        {
            var home = Path.Combine(root, "home");
            var first = Report(Import(home, ExportFolder).Output);

            var run = Import(home, ExportFolder);

            Assert.Equal(0, run.ExitCode);
            var report = Report(run.Output);
            // Extension settings are always overwritten, so they are compared, not skipped.
            Assert.Equal(new[] {"Skipped (no overwrite)", "Unchanged"}, Statuses(report));
            Assert.Equal(1, report["Unchanged/ExtensionConfiguration"]);
            // The second run skips everything the first created or skipped, minus the attachments,
            // which are not counted, and minus the one extension setting, which is compared
            // instead. For example, if the first run created 120 including 3 attachments and
            // skipped 2, this run skips 120 + 2 - 3 - 1 = 118.
            Assert.Equal(first["Created"] + first["Skipped (no overwrite)"] - first["Created/Attachment"] - 1, report["Skipped (no overwrite)"]);
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                // These counts are the same as after one import, so nothing was added twice.
                Assert.Equal(2, transaction.Query<Space>().Count());
                Assert.Equal(2, transaction.Query<ScopedUserRole>().Count());
                Assert.Equal(2, transaction.Query<Certificate>().Count());
                Assert.Equal(1, transaction.Query<WebPortalConfiguration>().Count());
            }
        }

        [Fact]
        public void ImportingAgainWithOverwriteFindsUnchangedDocumentsAndUpdatesAChangedOne()
        {
            var home = Path.Combine(root, "home");
            Import(home, ExportFolder, "--overwrite");
            Assert.Equal(new[] {"Unchanged"}, Statuses(Report(Import(home, ExportFolder, "--overwrite").Output)));
            var changed = Copy(ExportFolder);
            // One variable's value changes, so exactly one VariableSet is updated and everything
            // else is unchanged.
            Edit(changed, "LibraryVariableSets/Spaces-1.Shared Settings-VariableSet.json", set => set["Variables"][0]["Value"] = "Debug");

            var run = Import(home, changed, "--overwrite");

            Assert.Equal(0, run.ExitCode);
            var report = Report(run.Output);
            Assert.Equal(new[] {"Unchanged", "Updated"}, Statuses(report));
            Assert.Equal(1, report["Updated/VariableSet"]);
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                var library = Named<LibraryVariableSet>(transaction, "Shared Settings");
                Assert.Equal("Debug", transaction.Load<VariableSet>(library.VariableSetId).Variables.Single().Value);
            }
        }

        [Fact]
        public void DocumentsAlreadyInTheHomeAreMatchedByNameAndReferencesFollowTheNewIds()
        {
            var home = Path.Combine(root, "home");
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                // QA and UAT take Environments-1 and -2, so the imported environments must get
                // other ids. The project group and the team match imported documents by name and
                // keep their ids ProjectGroups-5 and Teams-9.
                transaction.Insert(new DeploymentEnvironment {Name = "QA", SpaceId = "Spaces-1"}, "Environments-1");
                transaction.Insert(new DeploymentEnvironment {Name = "UAT", SpaceId = "Spaces-1"}, "Environments-2");
                transaction.Insert(new User {Username = "carol"}, "Users-1");
                transaction.Insert(new TagSet {Name = "Size", SpaceId = "Spaces-1"}, "TagSets-1");
                transaction.Insert(new ProjectGroup("Spaces-1", "Default Project Group"), "ProjectGroups-5");
                var managers = new Team("Spaces-1", "Release Managers");
                managers.MemberUserIds.Add("Users-1");
                transaction.Insert(managers, "Teams-9");
                transaction.Commit();
            }

            var run = Import(home, ExportFolder);

            Assert.Equal(0, run.ExitCode);
            var report = Report(run.Output);
            Assert.Equal(1, report["Skipped (no overwrite)/ProjectGroup"]);
            Assert.Equal(2, report["Skipped (no overwrite)/Team"]);
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                var development = Named<DeploymentEnvironment>(transaction, "Development").Id;
                var production = Named<DeploymentEnvironment>(transaction, "Production").Id;
                Assert.DoesNotContain(development, new[] {"Environments-1", "Environments-2"});
                var lifecycle = Named<Lifecycle>(transaction, "Default Lifecycle");
                Assert.Equal(new[] {development}, lifecycle.Phases[0].AutomaticDeploymentTargets);
                Assert.Equal(new[] {production}, lifecycle.Phases[1].OptionalDeploymentTargets);

                var web = Named<Project>(transaction, "Web");
                // The project points to the existing group by that group's existing id.
                Assert.Equal("ProjectGroups-5", web.ProjectGroupId);
                var connection = transaction.Load<VariableSet>(web.VariableSetId).Variables.Single(v => v.Name == "ConnectionString");
                Assert.Equal(new[] {development}, connection.Scope[ScopeField.Environment]);

                var tier = Named<TagSet>(transaction, "Tier").Id;
                Assert.NotEqual("TagSets-1", tier);
                var target = Named<DeploymentTarget>(transaction, "web-01");
                Assert.Equal(new[] {development, production}.OrderBy(id => id), target.EnvironmentIds.OrderBy(id => id));
                Assert.Equal(new[] {tier + "/Gold"}, target.TenantTags);

                var role = transaction.Query<ScopedUserRole>().ToList().Single(r => r.SpaceId == "Spaces-1");
                // The role and the subscription both follow the imported team to the existing
                // Teams-9.
                Assert.Equal("Teams-9", role.TeamId);
                Assert.Equal(Named<UserRole>(transaction, "Release Approver").Id, role.UserRoleId);
                Assert.Equal(new[] {web.Id}, role.ProjectIds);
                Assert.Equal(new[] {"Teams-9"}, Named<Subscription>(transaction, "Production deployments").EventNotificationSubscription.EmailTeams);
                // The team was skipped without overwrite, so its members are the existing ones
                // only.
                Assert.Equal(new[] {"Users-1"}, transaction.Load<Team>("Teams-9").MemberUserIds);
                Assert.Equal(3, transaction.Query<User>().Count());
            }
        }

        [Fact]
        public void AReleaseFoundByProjectAndVersionIsUpdatedInPlace()
        {
            var home = Path.Combine(root, "home");
            Import(home, ExportFolder);
            string releaseId;
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                var web = Named<Project>(transaction, "Web");
                var release = transaction.Query<Release>().ToList().Single(r => r.ProjectId == web.Id);
                // The release is found by project and version, not by id. The overwrite updates it
                // in place, so its id and the deployment pointing to it stay the same.
                release.Assembled = release.Assembled.AddDays(-1);
                release.SelectedPackages = new List<PackageStepVersion> {new PackageStepVersion("Deploy web", "", "0.9.0")};
                transaction.Update(release);
                transaction.Commit();
                releaseId = release.Id;
            }

            var run = Import(home, ExportFolder, "--overwrite");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal(1, Report(run.Output)["Updated/Release"]);
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                // Still two releases, so no copy was made.
                Assert.Equal(2, transaction.Query<Release>().Count());
                Assert.Equal("1.0.0", transaction.Load<Release>(releaseId).SelectedPackages.Single().Version);
                Assert.Equal(releaseId, transaction.Query<Deployment>().ToList().Single(d => d.Name == "Deploy to Development").ReleaseId);
            }
        }

        [Fact]
        public void AnExistingAccountAndCertificateAreUpdatedAndKeepTheirDestinationOnlyScopes()
        {
            var home = Path.Combine(root, "home");
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                // The existing account and certificate keep their destination-only environment and
                // tenant ids. The folder's ids are added beside them.
                transaction.Insert(new DeploymentEnvironment {Name = "QA", SpaceId = "Spaces-1"}, "Environments-1");
                var account = new Account {Name = "Azure Production", SpaceId = "Spaces-1"};
                var certificate = new Certificate {Name = "Web TLS", SpaceId = "Spaces-1"};
                account.EnvironmentIds.Add("Environments-1");
                account.TenantIds.Add("Tenants-9");
                certificate.EnvironmentIds.Add("Environments-1");
                certificate.TenantIds.Add("Tenants-9");
                transaction.Insert(account, "Accounts-1");
                transaction.Insert(certificate, "Certificates-1");
                transaction.Commit();
            }

            var run = Import(home, ExportFolder, "--overwrite");

            Assert.Equal(0, run.ExitCode);
            var report = Report(run.Output);
            Assert.Equal(1, report["Updated/Account"]);
            Assert.Equal(1, report["Updated/Certificate"]);
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                var production = Named<DeploymentEnvironment>(transaction, "Production").Id;
                var acme = Named<Tenant>(transaction, "Acme").Id;
                var account = transaction.Load<Account>("Accounts-1");
                var certificate = transaction.Load<Certificate>("Certificates-1");
                Assert.Equal(new[] {"Environments-1", production}.OrderBy(id => id), account.EnvironmentIds.OrderBy(id => id));
                Assert.Equal(new[] {"Tenants-9", acme}.OrderBy(id => id), account.TenantIds.OrderBy(id => id));
                Assert.Equal(new[] {"Environments-1", production}.OrderBy(id => id), certificate.EnvironmentIds.OrderBy(id => id));
                Assert.Equal(new[] {"Tenants-9", acme}.OrderBy(id => id), certificate.TenantIds.OrderBy(id => id));
            }
        }

        [Fact]
        public void StepTemplateReferencesAreRemappedInTheSpaceTheyWereExportedFrom()
        {
            var folder = Copy(ExportFolder);
            // Only the file contents are changed, so file names keep "Spaces-2", as the Edit path
            // below shows.
            foreach (var file in Directory.EnumerateFiles(folder, "*.json", SearchOption.AllDirectories))
                File.WriteAllText(file, File.ReadAllText(file).Replace("Spaces-2", "Spaces-5"));
            Edit(folder, "ActionTemplates/Spaces-2.Rotate Logs.json",
                template => template["Properties"]["Octopus.Action.Manual.ResponsibleTeamIds"] = "Teams-2");
            var home = Path.Combine(root, "home");
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                // The home already has a Teams-2 in another space. The template's "Teams-2" must
                // be resolved in the space it was exported from ("Ops Team"), not matched to the
                // home's Teams-2.
                transaction.Insert(new Team("Spaces-1", "Marketing"), "Teams-2");
                transaction.Commit();
            }

            var run = Import(home, folder);

            Assert.Equal(0, run.ExitCode);
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                var template = Named<ActionTemplate>(transaction, "Rotate Logs");
                Assert.Equal(Named<Space>(transaction, "Operations").Id, template.SpaceId);
                Assert.NotEqual("Spaces-5", template.SpaceId);
                Assert.Equal(Named<Team>(transaction, "Ops Team").Id, template.Properties["Octopus.Action.Manual.ResponsibleTeamIds"].Value);
            }
        }

        [Fact]
        public void StepTemplatesFallBackToAReleasesFeedStoredAtSystemLevel()
        {
            var home = Path.Combine(root, "home");
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                // The built-in releases feed is moved to system level with no space. The template
                // must still land in Spaces-1.
                var releases = transaction.Load<Feed>(Feed.BuiltInReleases);
                releases.SpaceId = null;
                transaction.Update(releases);
                transaction.Commit();
            }

            var run = Import(home, ExportFolder);

            Assert.Equal(0, run.ExitCode);
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
                Assert.Equal("Spaces-1", Named<ActionTemplate>(transaction, "Notify Slack").SpaceId);
        }

        // ---- Mistakes and missing dependencies ----

        [Fact]
        public void ADocumentWithNoNameIsReportedAndTheOthersAreImported()
        {
            var folder = Copy(ExportFolder);
            // A document with no name is reported and counted as a key collision. The exit code
            // stays 0 and the other environments are imported.
            File.WriteAllText(Path.Combine(folder, "Environments", "Spaces-1.Environments-9.json"),
                "{ \"$type\": \"Octopus.Core.Model.Environments.DeploymentEnvironment, Octopus.Core\", \"Id\": \"Environments-9\", \"SpaceId\": \"Spaces-1\" }");
            var home = Path.Combine(root, "home");

            var run = Import(home, folder);

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Source.Name cannot be empty for Octopus.Core.Model.Environments.DeploymentEnvironment Environments-9", run.Error);
            Assert.Equal(1, Report(run.Output)["Skipped (key collision)/DeploymentEnvironment"]);
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
                Assert.Equal(3, transaction.Query<DeploymentEnvironment>().Count());
        }

        [Fact]
        public void TwoDocumentsOfASpaceWithTheSameNameAreReportedAsAClash()
        {
            var folder = Copy(ExportFolder);
            // A second "Development" in the same space makes the whole import fail.
            File.WriteAllText(Path.Combine(folder, "Environments", "Spaces-1.Environments-8.json"),
                "{ \"$type\": \"Octopus.Core.Model.Environments.DeploymentEnvironment, Octopus.Core\", \"Id\": \"Environments-8\", \"Name\": \"Development\", \"SpaceId\": \"Spaces-1\" }");

            var run = Import(Path.Combine(root, "home"), folder);

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("Two source objects have same key", run.Error);
        }

        [Fact]
        public void HistoryWithAMissingReferenceIsCountedOnceAndLeftOut()
        {
            var folder = Copy(ExportFolder);
            // Projects-99 and Environments-99 are not in the folder. Each dependent document is
            // counted once, reported and left out, and the rest of the history is kept.
            Edit(folder, "Releases/Spaces-1.Web/Default/1.0.0/release.json", release => release["ProjectId"] = "Projects-99");
            Edit(folder, "Deployments/Spaces-1.Web/Deployments-1/deployment.json", deployment => deployment["EnvironmentId"] = "Environments-99");
            var home = Path.Combine(root, "home");

            var run = Import(home, folder);

            Assert.Equal(0, run.ExitCode);
            var report = Report(run.Output);
            Assert.Equal(1, report["Missing dependencies/Release"]);
            Assert.Equal(1, report["Missing dependencies/Deployment"]);
            Assert.Contains("Skipping Release Releases-1 because its dependencies were not satisfied. Missing project", run.Error);
            Assert.Contains("Skipping Deployments-1 because it is missing: environment", run.Error);
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                Assert.Equal(new[] {"2024.6.1"}, transaction.Query<Release>().ToList().Select(r => r.Version));
                Assert.Equal(new[] {"Deploy to Staging"}, transaction.Query<Deployment>().ToList().Select(d => d.Name));
            }
        }

        [Fact]
        public void AReleaseWithoutSelectedPackagesIsImportedWithNone()
        {
            var folder = Copy(ExportFolder);
            // Without SelectedPackages the release gets an empty list. Assert.Empty throws on
            // null, so the list must not be null.
            Edit(folder, "Releases/Spaces-1.Web/Default/1.0.0/release.json", release => release.Remove("SelectedPackages"));
            var home = Path.Combine(root, "home");

            Assert.Equal(0, Import(home, folder).ExitCode);

            using (var transaction = new ServerHome(home).Store.BeginTransaction())
                Assert.Empty(transaction.Query<Release>().ToList().Single(r => r.Version == "1.0.0").SelectedPackages);
        }

        [Fact]
        public void AWrongPasswordFailsAndAnErrorRollsTheImportBackAndForceCommitsTheRest()
        {
            var folder = Copy(ExportFolder);
            // A channel with a missing lifecycle is an error, unlike history with a missing
            // reference, which is only skipped.
            Edit(folder, "Channels/Spaces-1.Web/Hotfix.json", channel => channel["LifecycleId"] = "Lifecycles-99");
            var home = Path.Combine(root, "home");
            var wrongPassword = Run("import", "--home", home, "--directory", folder, "--password", "wrong");
            Assert.Equal(1, wrongPassword.ExitCode);
            // The error text is exactly the cryptography library's padding message.
            Assert.Equal("Padding is invalid and cannot be removed.", wrongPassword.Error.Trim());

            var run = Import(home, folder);

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("Missing dependency Lifecycles-99", run.Error);
            Assert.EndsWith("1 errors were encountered", run.Error.TrimEnd());
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                // The error rolled everything back: only the home's own Default space is there and
                // no project.
                Assert.Equal(new[] {"Default"}, transaction.Query<Space>().ToList().Select(s => s.Name));
                Assert.Equal(0, transaction.Query<Project>().Count());
            }

            // --force commits despite the error. The Hotfix channel is left out, so only the two
            // Default channels remain.
            var forced = Import(home, folder, "--force");

            Assert.Equal(0, forced.ExitCode);
            Assert.Equal(1, Report(forced.Output)["Error"]);
            Assert.Contains("The transaction was committed despite these errors.", forced.Error);
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                Assert.Equal(2, transaction.Query<Project>().Count());
                Assert.Equal(new[] {"Default", "Default"}, transaction.Query<Channel>().ToList().Select(c => c.Name));
            }
        }

        [Fact]
        public void ADryRunReportsTheSameAndStoresNothing()
        {
            // The expected counts come from a separate home, so the dry-run home starts empty.
            var expected = Report(Import(Path.Combine(root, "home"), ExportFolder).Output);
            var home = Path.Combine(root, "dry");

            var run = Import(home, ExportFolder, "--dry-run");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Import will result in the following changes if dry-run was not selected", run.Output);
            // Attachments are left out of a dry run without being counted.
            var report = Report(run.Output);
            Assert.Equal(expected["Created"] - expected["Created/Attachment"], report["Created"]);
            // Every count except "Created" and "Created/Attachment" must match exactly.
            Assert.Equal(expected.Where(e => e.Key != "Created" && e.Key != "Created/Attachment").OrderBy(e => e.Key), report.Where(e => e.Key != "Created").OrderBy(e => e.Key));
            Assert.False(Directory.Exists(Path.Combine(home, "Attachments")));
            using (var transaction = new ServerHome(home).Store.BeginTransaction())
            {
                Assert.Equal(new[] {"Default"}, transaction.Query<Space>().ToList().Select(s => s.Name));
                Assert.Equal(0, transaction.Query<Project>().Count());
                // A dry run stores no audit event either.
                Assert.Equal(0, transaction.Query<Event>().Count());
            }
        }

        // ---- Helpers ----

        static RunResult Import(string home, string folder, params string[] options)
        {
            return Run(new[] {"import", "--home", home, "--directory", folder, "--password", Password}.Concat(options).ToArray());
        }

        /// <summary>
        /// The counts of the import's summary, by status ("Created") and by status and type
        /// ("Created/Project").
        /// </summary>
        static Dictionary<string, int> Report(string output)
        {
            // Only lines after "Import Results" count. Status lines are indented three spaces and
            // type lines five; the name is followed by dots and the count. For example, "
            // Created....42" then "     Project....2" give "Created" = 42 and "Created/Project" =
            // 2. A repeated name keeps the last count.
            var report = new Dictionary<string, int>();
            string status = null;
            foreach (var line in output.Split('\n').SkipWhile(l => !l.Contains("Import Results")))
            {
                // The '\r' is trimmed so that CRLF output still matches the "$" anchor.
                var match = Regex.Match(line.TrimEnd('\r'), @"^( {3}| {5})(\S.*?)\.+(\d+)$");
                if (!match.Success)
                    continue;
                var name = match.Groups[2].Value;
                if (match.Groups[1].Length == 3)
                    status = name;
                else
                    name = status + "/" + name;
                report[name] = int.Parse(match.Groups[3].Value);
            }
            return report;
        }

        static IEnumerable<string> Statuses(Dictionary<string, int> report)
        {
            return report.Keys.Where(k => !k.Contains('/')).OrderBy(k => k);
        }

        static T Named<T>(IRelationalTransaction transaction, string name) where T : class, INamed, Nevermore.Contracts.IId
        {
            // Single throws if the name is missing or not unique, which fails the test.
            return transaction.Query<T>().ToList().Single(d => d.Name == name);
        }

        string Copy(string folder)
        {
            // The copy goes under root, so Dispose removes it.
            var copy = Path.Combine(root, "export-" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(copy, Path.GetRelativePath(folder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return copy;
        }

        static void Edit(string folder, string file, Action<JObject> change)
        {
            var path = Path.Combine(folder, file);
            JObject document;
            // With DateParseHandling.None, date texts stay strings. Rewriting the file therefore
            // keeps their format and offsets.
            using (var reader = new JsonTextReader(File.OpenText(path)) {DateParseHandling = DateParseHandling.None})
                document = JObject.Load(reader);
            change(document);
            File.WriteAllText(path, document.ToString());
        }

        /// <summary>
        /// The sample folder beside this project's file, found from the test assembly's folder up.
        /// </summary>
        static string FindExportFolder()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            // If no folder up to the root holds the project file, Parent becomes null and the loop
            // throws.
            while (!File.Exists(Path.Combine(directory.FullName, "Octopus.Migrator.Tests.csproj")))
                directory = directory.Parent;
            return Path.Combine(directory.FullName, "ExportFolder");
        }
    }
}
