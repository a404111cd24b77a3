/*
 * Works out which documents a partial export should include for a chosen set of projects, and
 * hands them to the exporter through the IExportDataSource getters. The constructor resolves
 * projects and releases at once, so bad names or a missing version fail before anything else runs.
 * Every other collection is derived from those two: deployment process steps, lifecycles,
 * environments, targets, workers, tenants and spaces are each loaded through a Lazy field on first
 * use and shared by the getters that need them. For each non-default space the getters also add
 * default lifecycles, feeds, project groups, worker pools, machine policies, teams and roles when
 * the export has none of that name. Users, API keys, events, subscriptions, licence and SMTP
 * settings are never exported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Nevermore.Contracts;
using Nevermore.Mapping;
using Newtonsoft.Json.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.BuiltInReleaseFeed;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Resources;
using Octopus.Core.Resources.BuiltInTasks;
using Octopus.Core.Variables;
using Octopus.Diagnostics;
using Octopus.Shared;
using Octopus.Shared.Util;
using Octopus.Versioning;
using Task = System.Threading.Tasks.Task;
using Deploy = Octopus.Core.Resources.BuiltInTasks.Deploy;

namespace Octopus.Migrator.Core.ExportProcess
{
    /// <summary>
    /// Most collections depend on others, so loading order follows Lazy access rather than call
    /// order: environments need lifecycles, workers need worker pools, pools and targets need
    /// process steps, and targets also read environments and tenants. Each Lazy value is computed
    /// once and then reused by every getter that reads it.
    /// </summary>
    public class PartialExportDataSource : IExportDataSource
    {
        /// <summary>
        /// Shares the exporter's log, so progress lines from this class appear with the rest of the
        /// export output.
        /// </summary>
        private static readonly ILog Log = ExportController.Log;

        private readonly IRelationalTransaction transaction;
        private readonly PartialExporterConfiguration configuration;
        /// <summary>
        /// Loaded in the constructor and ordered by name; every other loaded document is chosen by
        /// reference from these projects or from the releases below.
        /// </summary>
        private readonly Project[] projects;
        private readonly string[] projectIds;
        /// <summary>
        /// Empty when the release range is None; it is materialised once so later lookups do not
        /// re-query the database.
        /// </summary>
        private readonly Release[] releases;
        private readonly string[] releaseIds;

        /// <summary>
        /// Holds the steps of the projects' current processes and of the release snapshots; action
        /// templates, feeds, worker pools and target roles are all read from these steps.
        /// </summary>
        private readonly Lazy<DeploymentStep[]> deploymentProcessSteps;
        private readonly Lazy<Lifecycle[]> lifecycles;
        private readonly Lazy<DeploymentTarget[]> deploymentTargets;
        private readonly Lazy<DeploymentEnvironment[]> environments;
        private readonly Lazy<Deployment[]> deployments;
        private readonly Lazy<Worker[]> workers;
        private readonly Lazy<WorkerPool[]> workerPools;
        private readonly Lazy<Tenant[]> tenants;
        private readonly Lazy<Space[]> spaces;

        /// <summary>
        /// The transaction is kept and used by every later query, so it must stay open until the
        /// exporter has finished reading all getters, including the deferred ones.
        /// </summary>
        public PartialExportDataSource(IRelationalTransaction transaction, PartialExporterConfiguration configuration)
        {
            this.transaction = transaction;
            this.configuration = configuration;

            // Runs eagerly so an unknown project group or project name throws a
            // ControlledFailureException while the data source is being built.
            projects = LoadAndValidateProjects(transaction, configuration.ProjectGroupNames, configuration.ProjectNames);
            projectIds = projects.Select(p => p.Id).ToArray();
            
            releases = LoadAndValidateReleases(transaction, configuration.ReleaseRange, configuration.MinReleaseVersionToExport, configuration.MaxReleaseVersionToExport, projects).ToArray();
            releaseIds = releases.Select(r => r.Id).ToArray();

            // Logs the plan before any lazy loading, so the user sees what was selected even if a
            // later query fails.
            LogPlan(configuration, projects, releases);

            // Only the loader delegates are created here; no query runs until a getter reads the
            // matching Value.
            this.deploymentProcessSteps = new Lazy<DeploymentStep[]>(LazyDeploymentProcessSteps);
            this.lifecycles = new Lazy<Lifecycle[]>(LazyLifecycles);
            this.deploymentTargets = new Lazy<DeploymentTarget[]>(LazyDeploymentTargets);
            this.environments = new Lazy<DeploymentEnvironment[]>(LazyEnvironments);
            this.deployments = new Lazy<Deployment[]>(LazyDeployments);
            this.workers = new Lazy<Worker[]>(LazyWorkers);
            this.workerPools = new Lazy<WorkerPool[]>(LazyWorkerPools);
            this.tenants = new Lazy<Tenant[]>(LazyTenants);
            this.spaces = new Lazy<Space[]>(LazySpaces);
        }

        /// <summary>
        /// Combines projects selected by group with projects selected by name into one name-ordered
        /// array, failing on any group or project name that matched nothing.
        /// </summary>
        internal static Project[] LoadAndValidateProjects(IRelationalTransaction transaction, IReadOnlyCollection<string> projectGroupNames, IReadOnlyCollection<string> projectNames)
        {
            Log.Info("Looking for projects to export...");

            // At least one of the two lists must be non-empty; this is a plain Exception rather
            // than a ControlledFailureException because the command arguments are expected to have
            // rejected this case already.
            if (!projectGroupNames.Any() && !projectNames.Any())
                throw new Exception("We expected at least one project group or project to be provided in the export configuration. Perhaps the command arguments were not validated correctly.");

            var projectsSelectedByGroup = projectGroupNames.Any()
                ? LoadProjectsByGroupName(projectGroupNames)
                : new Project[0];

            // Names already covered by a selected group are dropped before the name query,
            // compared case-insensitively, so a project is never returned twice. For example, if
            // group "Web" holds "Api" and the names are "api" and "Db", only "Db" is looked up by
            // name.
            var projectsSelectedByName = projectNames.Any()
                ? LoadProjectsByName(projectNames.Except(projectsSelectedByGroup.Select(p => p.Name), StringComparer.OrdinalIgnoreCase).ToArray())
                : new Project[0];

            return projectsSelectedByGroup
                .Concat(projectsSelectedByName)
                .OrderBy(p => p.Name)
                .ToArray();
            
            // Local function that loads the named groups in one IN query and then all projects
            // belonging to them.
            Project[] LoadProjectsByGroupName(IReadOnlyCollection<string> names)
            {
                var projectGroups = transaction.Query<ProjectGroup>().Where(nameof(ProjectGroup.Name), ArraySqlOperand.In, names).Stream().ToArray();
                // Any requested name without a matching loaded group, compared ignoring case,
                // aborts the export with the full list of missing names.
                var notFound = names.Except(projectGroups.Select(g => g.Name), StringComparer.OrdinalIgnoreCase).ToArray();
                if (notFound.Any())
                    throw new ControlledFailureException("The following project groups were not found: " + notFound.ToSingleQuotedCommaSeperated());
                            
                var projectGroupIds = projectGroups.Select(g => g.Id).ToArray();
                return transaction.Query<Project>().Where(nameof(Project.ProjectGroupId), ArraySqlOperand.In, projectGroupIds).Stream().ToArray();
            }

            // Local function that loads projects by exact name in one IN query; the missing-name
            // check compares ignoring case, the same way as for groups.
            Project[] LoadProjectsByName(IReadOnlyCollection<string> names)
            {
                var projects = transaction.Query<Project>().Where(nameof(Project.Name), ArraySqlOperand.In, names).Stream().ToArray();
                var notFound = names.Except(projects.Select(g => g.Name), StringComparer.OrdinalIgnoreCase).ToArray();
                if (notFound.Any())
                    throw new ControlledFailureException("The following projects were not found: " + notFound.ToSingleQuotedCommaSeperated());

                return projects;
            }
        }

        /// <summary>
        /// Selects releases of the given projects according to the range kind; the ids are split
        /// with BatchWithBlockSize so each query's IN list covers one batch, and the batch results
        /// are concatenated.
        /// </summary>
        internal static IEnumerable<Release> LoadAndValidateReleases(IRelationalTransaction transaction, PartialExporterConfiguration.ReleaseRangeKind releaseRange, IVersion minVersionToExport, IVersion maxVersionToExport, Project[] projects)
        {
            var projectIds = projects.Select(p => p.Id).ToList();
                
            var projectIdBatches = projectIds.BatchWithBlockSize().ToList();
                
            Log.Info("Looking for releases to export...");
            switch (releaseRange)
            {
                case PartialExporterConfiguration.ReleaseRangeKind.None:
                    // None exports no releases at all, and no release query is made.
                    return Enumerable.Empty<Release>();
                    
                case PartialExporterConfiguration.ReleaseRangeKind.All:
                    // This result is deferred: the queries run when the caller enumerates it,
                    // which the constructor does at once with ToArray.
                    return projectIdBatches
                        .SelectMany(batch => transaction.Query<Release>().Where(nameof(Release.ProjectId), ArraySqlOperand.In, batch).ToList());
                    
                case PartialExporterConfiguration.ReleaseRangeKind.SpecificVersion:
                    // For a specific version only the minimum version is used, and it is matched
                    // as its original text by SQL equality, so "1.0" does not match a release
                    // stored as "1.0.0".
                    var specificVersionString = minVersionToExport.OriginalString;
                    var releasesMatchingSpecificVersion = projectIdBatches
                        .SelectMany(batch => transaction.Query<Release>()
                            .Where(nameof(Release.ProjectId), ArraySqlOperand.In, batch)
                            .Where(nameof(Release.Version), UnarySqlOperand.Eq, specificVersionString)
                            .ToList())
                        .ToList();

                    // A missing version is an error only when exactly one project is selected;
                    // with several projects an empty result is accepted, since not every project
                    // need have that version.
                    if (projects.Length == 1 && releasesMatchingSpecificVersion.Count == 0)
                        throw new ControlledFailureException("Couldn't find a release of the project '" + projects.Single().Name + "' with the exact version '" + specificVersionString + "'.");

                    return releasesMatchingSpecificVersion;
                    
                // Loads every release of the projects and filters in memory, because the range
                // needs semantic version comparison rather than string comparison.
                case PartialExporterConfiguration.ReleaseRangeKind.BetweenMinAndMaxVersion:
                    return projectIdBatches
                        .SelectMany(batch =>
                            transaction.Query<Release>()
                                       .Where(nameof(Release.ProjectId), ArraySqlOperand.In, batch)
                                       .ToList())
                        .Select(r => new {Release = r, ReleaseVersion = VersionFactory.CreateSemanticVersion(r.Version)})
                        .Where(x => x.ReleaseVersion.CompareTo(minVersionToExport) >= 0 && x.ReleaseVersion.CompareTo(maxVersionToExport) <= 0)
                        .Select(x => x.Release)
                        .ToArray();
                    
                default:
                    // Any range kind not listed above fails here instead of silently exporting
                    // nothing.
                    throw new NotSupportedException("ReleaseRangeKind." + releaseRange + " is not supported yet.");
            }
        }

        /// <summary>
        /// Writes a readable summary of what will be exported; it reads only the arguments, not the
        /// Lazy fields, so it can run from the constructor.
        /// </summary>
        static void LogPlan(PartialExporterConfiguration configuration, Project[] projects, Release[] releases)
        {
            // An empty project array only logs a message and does not stop the export.
            if (!projects.Any())
            {
                Log.Info("Nothing will be exported. That doesn't sound very helpful.");
                return;
            }

            // When history is ignored the release list is left out of the summary, and only
            // project names are listed.
            if (configuration.IgnoreHistory)
            {
                Log.Info($@"Planning to export the following {projects.Length} {"project".Plural(projects.Length)} and the related documents you've decided to include, excluding historical documents:{Environment.NewLine}{projects.OrderBy(p => p.Name).Select(p => p.Name).NewLineSeparate()}");
            }
            else
            {
                Log.Info($@"Planning to export the following {projects.Length} {"project".Plural(projects.Length)}, {releases.Length} {"release".Plural(releases.Length)}, and the related documents you've decided to include:{Environment.NewLine}{projects.OrderBy(p => p.Name).Select(ProjectWithReleasesText).NewLineSeparate()}");
            }

            // Builds one block per project: its name, its release count, and each release version
            // on an indented line sorted by semantic version. For example, "Api (2 releases)"
            // followed by "  - 1.0.0" and "  - 1.2.0".
            string ProjectWithReleasesText(Project p)
            {
                // Releases are matched to the project by id ignoring case.
                var releasesForProject = releases.Where(r => string.Equals(r.ProjectId, p.Id, StringComparison.OrdinalIgnoreCase)).ToArray();
                return $"{p.Name} " +
                       $"({releasesForProject.Length} {"release".Plural(releasesForProject.Length)})" +
                       $"{(releasesForProject.Any() ? Environment.NewLine + releasesForProject.OrderBy(r => VersionFactory.CreateSemanticVersion(r.Version)).Select(r => "  - " + r.Version).NewLineSeparate() : string.Empty)}";
            }
        }

        DeploymentStep[] LazyDeploymentProcessSteps()
        {
            Log.Info("Loading deployment processes...");
            // Use the deployment process snapshot from the release (if we are going to export a release of the project), as this is what we deploy. 
            // The project's current process might be different as it may have changed after the release was created.
            // If we are not going to export a release for the project, then load the project's current process.
            var projectsDeploymentProcessId = projects.Select(p => p.DeploymentProcessId);
            // A snapshot id is added for every exported release, so a project with three releases
            // contributes its current process plus three snapshots; duplicate ids reach the IN
            // query unchanged.
            var releasesDeploymentProcessId = releases.Select(r => r.ProjectDeploymentProcessSnapshotId);
            
            // Only the steps are kept, flattened across all loaded processes, so later readers
            // cannot tell which process or release a step came from.
            return projectsDeploymentProcessId.Concat(releasesDeploymentProcessId)
                                              .BatchWithBlockSize()
                                              .SelectMany(batch => transaction.Query<DeploymentProcess>().Where(nameof(DeploymentProcess.Id), ArraySqlOperand.In, batch).ToList())
                                              .SelectMany(dp => dp.Steps)
                                              .ToArray();
        }

        /// <summary>
        /// Collects the distinct non-null values of one action property across every step's
        /// actions; actions without the property add nothing. Reading it forces the deployment
        /// process steps to load.
        /// </summary>
        string[] GetPropertyValuesFromAllActions(string propertyName)
        {
            return deploymentProcessSteps.Value
                .SelectMany(step => step.Actions.Select(action => action.Properties.TryGetValue(propertyName, out var name) ? name.Value : null))
                .NotNull()
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Keeps only environments reachable from the exported lifecycles' phases, either as
        /// automatic or optional targets, with each environment listed once.
        /// </summary>
        DeploymentEnvironment[] LazyEnvironments()
        {
            Log.Info("Loading environments...");
            // All environments are loaded once and passed to BuildPhaseView, which receives the
            // full list rather than a filtered one.
            var allEnvironments = transaction.Query<DeploymentEnvironment>().ToList();
            return lifecycles.Value.SelectMany(life => life.BuildPhaseView(allEnvironments))
                .SelectMany(phase => phase.AutomaticDeploymentTargets.Concat(phase.OptionalDeploymentTargets))
                .Select(envId => allEnvironments.First(env => env.Id.Equals(envId)))
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Loads deployments of the exported releases; returns an empty array without querying when
        /// the configuration says deployments and their children are not exported.
        /// </summary>
        Deployment[] LazyDeployments()
        {
            if (!configuration.ShouldExportDeploymentsAndChildren())
                return new Deployment[0];
                
            Log.Info("Loading deployments...");
            return releaseIds.BatchWithBlockSize()
                             .SelectMany(batch => transaction.Query<Deployment>().Where(nameof(Deployment.ReleaseId), ArraySqlOperand.In, batch).ToList())
                             .ToArray();
        }

        /// <summary>
        /// Returns the worker pools named by any action of the loaded steps; actions with a blank
        /// pool id are skipped.
        /// </summary>
        WorkerPool[] LazyWorkerPools()
        {
            Log.Info("Loading worker pools...");
            var allPools = transaction.Query<WorkerPool>().ToList();
            return deploymentProcessSteps.Value.SelectMany(step => step.Actions)
                .Select(action => action.WorkerPoolId)
                .Where(poolId => !string.IsNullOrWhiteSpace(poolId))
                .Select(poolId => allPools.First(pool => pool.Id.Equals(poolId)))
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Selects lifecycles used by the exported projects, either directly through a project's
        /// LifecycleId or through any channel of those projects.
        /// </summary>
        Lifecycle[] LazyLifecycles()
        {
            Log.Info("Loading lifecycles...");
            return projectIds.BatchWithBlockSize()
                             .SelectMany(batch => transaction.Query<Lifecycle>()
                                                             .Where("[Id] IN (SELECT [LifecycleId] FROM [" + new ProjectMap().TableName + "] WHERE [Id] IN @projectIds) OR [Id] IN (SELECT [LifecycleId] FROM [" + new ChannelMap().TableName + "] WHERE [ProjectId] IN @projectIds)")
                                                             .Parameter("projectIds", batch)
                                                             .ToList())
                             .ToArray();
        }

        /// <summary>
        /// Exports deployment targets that carry a role used by a step and belong to at least one
        /// exported environment; empty without querying when machines are ignored.
        /// </summary>
        DeploymentTarget[] LazyDeploymentTargets()
        {
            if (configuration.IgnoreMachines)
                return new DeploymentTarget[0];
                
            Log.Info("Loading deployment targets...");
            // Target roles are read from each step's TargetRoles property, split on commas and
            // trimmed, so "web, api" becomes "web" and "api". Steps without the property add no
            // roles.
            var roles = new ReferenceCollection(deploymentProcessSteps.Value.SelectMany(step => step.Properties.TryGetValue(SpecialVariables.Action.TargetRoles, out var targetRoles) ? targetRoles.Value.Split(',').Select(role => role.Trim()) : new string [0]).NotNull());
            
            // Every target is streamed and filtered in memory, because both the role check and the
            // environment check depend on collections built in this class.
            return transaction.Query<DeploymentTarget>()
                              .Stream()
                              .Where(machine => machine.AppliesToRoles(roles) && environments.Value.Any(env => machine.EnvironmentIds.Contains(env.Id)))
                              .Select(machine =>
                              {
                                  // The loaded target's environment and tenant links are trimmed
                                  // to exported documents, so the target references nothing left
                                  // out of the export. When tenants are ignored, the tenant list
                                  // is empty and every tenant link is removed.
                                  machine.EnvironmentIds.RemoveWhere(e => !environments.Value.Any(environment => environment.Id.Equals(e)));
                                  machine.TenantIds.RemoveWhere(t => !tenants.Value.Any(tenant => tenant.Id.Equals(t)));
                                  return machine;
                              })
                              .ToArray();
        }

        /// <summary>
        /// Exports workers belonging to at least one exported worker pool; empty without querying
        /// when machines are ignored.
        /// </summary>
        Worker[] LazyWorkers()
        {
            if (configuration.IgnoreMachines)
                return new Worker[0];
                
            Log.Info("Loading workers...");
            // Reading the worker pools here forces the deployment process steps to load as well,
            // because the pools are derived from the steps.
            var allPoolIds = workerPools.Value.Select(wp => wp.Id);
            return transaction.Query<Worker>()
                              .Stream()
                              .Where(worker => worker.WorkerPoolIds.Overlaps(allPoolIds))
                              .ToArray();
        }

        /// <summary>
        /// Exports tenants linked to at least one exported project; empty without querying when
        /// tenants are ignored.
        /// </summary>
        Tenant[] LazyTenants()
        {
            if (configuration.IgnoreTenants)
                return new Tenant[0];

            Log.Info("Loading tenants...");
            return transaction.Query<Tenant>()
                              .ToList()
                              .Where(t => t.ProjectIds.Intersect(projectIds).Any())
                              .Select(tenant =>
                              {
                                  // If the tenant is linked to projects, but none of those projects are being exported, then
                                  // Octopus will complain "The number of projects must be at least one",
                                  // which in theory shouldn't happen.
                                  // So let's remove tenant-to-project links that aren't in the project list
                                  tenant.ProjectIds.RemoveWhere(p => !projectIds.Contains(p));
                                  
                                  // The kept entries are copied into a list first, because
                                  // clearing the dictionary would otherwise empty the collection
                                  // being read. Entries for projects outside the export are
                                  // dropped, and the kept ones are added back under the same keys.
                                  var tenantEnvironments = tenant.ProjectEnvironments.Where(kvp => projectIds.Contains(kvp.Key)).ToList();
                                  tenant.ProjectEnvironments.Clear();
                                  foreach (var e in tenantEnvironments)
                                      tenant.ProjectEnvironments.Add(e.Key, e.Value);
                                  
                                  return tenant;
                              })
                              .ToArray();
        }

        /// <summary>
        /// Selects the spaces that hold exported projects, leaving out the default space; projects
        /// in the default space therefore add no space and no per-space defaults.
        /// </summary>
        Space[] LazySpaces()
        {
            Log.Info("Loading spaces...");
            var exported = projectIds.BatchWithBlockSize().SelectMany(batch => transaction.Query<Space>()
                                                                                          .Where("[Id] IN (SELECT [SpaceId] FROM [" + new ProjectMap().TableName + "] WHERE [Id] IN @projectIds) AND [Id] <> '" + DefaultIdentifiers.DefaultSpaceId + "'")
                                                                                          .Parameter("projectIds", batch)
                                                                                          .ToList())
                                                .ToArray();
            return exported;
        }

        /// <summary>
        /// Keeps accounts with no environment scope, and scoped accounts that share at least one
        /// environment with the export.
        /// </summary>
        public IEnumerable<Account> GetAccounts()
        {
            Log.Info("Loading accounts...");
            // The result is deferred, so the environments load and the account lists are trimmed
            // only when the caller enumerates it.
            return transaction.Query<Account>()
                              .ToList()
                              .Where(account => !account.EnvironmentIds.Any() || environments.Value.Any(env => account.EnvironmentIds.Contains(env.Id)))
                              .Select(account =>
                              {
                                  // A scoped account's environment list is trimmed to exported
                                  // environments, so an account scoped to two environments with
                                  // one exported keeps just that one.
                                  account.EnvironmentIds.RemoveWhere(e => !environments.Value.Any(environment => environment.Id.Equals(e)));
                                  return account;
                              });
        }

        /// <summary>
        /// Loads the action templates whose ids appear in the template-id property of any exported
        /// action.
        /// </summary>
        public IEnumerable<ActionTemplate> GetActionTemplates()
        {
            Log.Info("Loading action templates...");
            return GetPropertyValuesFromAllActions(SpecialVariables.Action.Template.Id)
                .BatchWithBlockSize()
                .SelectMany(batch => transaction.Query<ActionTemplate>()
                                                .Where(nameof(ActionTemplate.Id), ArraySqlOperand.In, batch)
                                                .ToList())
                .ToArray();
        }

        public IEnumerable<CommunityActionTemplate> GetCommunityActionTemplates()
        {
            Log.Info("Loading community action templates...");
            // Calls GetActionTemplates again, which repeats its queries, and takes the distinct
            // community template ids of those templates.
            var used = GetActionTemplates().Select(x => x.CommunityActionTemplateId).Distinct();
            return transaction.Query<CommunityActionTemplate>().Where(nameof(CommunityActionTemplate.Id), ArraySqlOperand.In, used).Stream();
        }

        /// <summary>
        /// Versions are matched on LatestActionTemplateId against the same template ids used by
        /// GetActionTemplates.
        /// </summary>
        public IEnumerable<ActionTemplateVersion> GetActionTemplateVersions()
        {
            Log.Info("Loading action template versions...");
            return GetPropertyValuesFromAllActions(SpecialVariables.Action.Template.Id)
                .BatchWithBlockSize()
                .SelectMany(batch => transaction.Query<ActionTemplateVersion>()
                                                .Where(nameof(ActionTemplateVersion.LatestActionTemplateId), ArraySqlOperand.In, batch)
                                                .ToList())
                .ToArray();
        }

        public IEnumerable<ApiKey> GetApiKeys()
        {
            return new ApiKey[0];
        }

        public IEnumerable<CertificateConfiguration> GetCertificateConfiguration()
        {
            return new CertificateConfiguration[0];
        }

        public IEnumerable<Certificate> GetCertificates()
        {
            // When certificates are ignored no query is made; otherwise every certificate is
            // streamed, without any filter by project or space.
            Log.Info("Exporting certificates...");
            return configuration.IgnoreCertificates
                ? new Certificate[0]
                : transaction.Query<Certificate>().Stream();
        }

        /// <summary>
        /// Virtual, so a subclass can supply a different deployment list;
        /// GetDeploymentRelatedMachines reads deployments through this method rather than the
        /// field.
        /// </summary>
        public virtual IEnumerable<Deployment> GetDeployments()
        {
            return deployments.Value;
        }

        public IEnumerable<DeploymentEnvironment> GetEnvironments()
        {
            return environments.Value;
        }

        /// <summary>
        /// Adds a "Default Worker Pool" for each non-default exported space that has no exported
        /// pool of that name; the added pools all carry the id "WorkerPools-0".
        /// </summary>
        public IEnumerable<WorkerPool> GetWorkerPools()
        {
            var defaults = new List<WorkerPool>();

            foreach (var s in spaces.Value.Where(s => s.Id != DefaultIdentifiers.DefaultSpaceId))
            {
                if (workerPools.Value.Any(x => x.SpaceId == s.Id && x.Name == "Default Worker Pool")) continue;
                defaults.Add(new WorkerPool(s.Id, "Default Worker Pool") { IsDefault = true, Description = "Default pool of workers" }.WithId("WorkerPools-0"));
            }

            return workerPools.Value.Union(defaults);
        }

        public IEnumerable<Event> GetEvents()
        {
            return new Event[0];
        }

        public IEnumerable<Proxy> GetProxies()
        {
            Log.Info("Loading proxies...");
            return transaction.Query<Proxy>().Stream();
        }

        /// <summary>
        /// Exports only the feeds named by exported package actions, plus built-in feeds per space.
        /// </summary>
        public IEnumerable<Feed> GetFeeds()
        {
            Log.Info("Loading feeds...");

            // Only feed ids starting with "feeds-", ignoring case, are queried; any other feed id
            // value used by an action is skipped here.
            var feedsNeeded = GetPropertyValuesFromAllActions(SpecialVariables.Action.Package.FeedId).Where(feedId => feedId.StartsWith("feeds-", StringComparison.OrdinalIgnoreCase));
            var feeds = transaction.Query<Feed>().Where(nameof(Feed.Id), ArraySqlOperand.In, feedsNeeded).ToList();

            var defaults = new List<Feed>();

            // The built-in package feed and built-in release feed are added per space, each only
            // when the space has no exported feed of that name. Feed ids are kept on import, so each
            // gets its own id with the space's id in it.
            foreach (var s in spaces.Value.Where(s => s.Id != DefaultIdentifiers.DefaultSpaceId))
            {
                // The feed id joins the built-in feed id with the space id, so space "Spaces-2"
                // gets a feed id ending in "-Spaces-2".
                var packageFeed = BuiltInPackageRepository.FeedConfiguration(s.Id).WithId(Feed.BuiltIn + "-" + s.Id);
                if (!feeds.Any(x => x.SpaceId == s.Id && x.Name == packageFeed.Name))
                {
                    defaults.Add(packageFeed);
                }

                var releaseFeed = BuiltInReleaseRepository.FeedConfiguration(s.Id).WithId(Feed.BuiltInReleases + "-" + s.Id);
                if (!feeds.Any(x => x.SpaceId == s.Id && x.Name == releaseFeed.Name))
                {
                    defaults.Add(releaseFeed);
                }
            }

            return feeds.Union(defaults);
        }
        
        /// <summary>
        /// Exports library variable sets included by the exported projects or captured in the
        /// exported releases' snapshots, so a set removed from a project since its release still
        /// travels with it.
        /// </summary>
        public IEnumerable<LibraryVariableSet> GetLibraryVariableSets()
        {
            Log.Info("Loading library variable sets...");
            
            var variableSetsUsedByProjects = projects.SelectMany(p => p.IncludedLibraryVariableSetIds);
            var variableSetsUsedByReleaseSnapshots = releases.SelectMany(r => r.LibraryVariableSetSnapshots.Select(snapshot => snapshot.LibraryVariableSetId));
            // Union removes ids that appear both on a project and in a snapshot before the ids are
            // batched.
            var allVariableSetIds = variableSetsUsedByProjects.Union(variableSetsUsedByReleaseSnapshots);

            return allVariableSetIds.BatchWithBlockSize()
                                    .SelectMany(batch => transaction.Query<LibraryVariableSet>().Where(nameof(LibraryVariableSet.Id), ArraySqlOperand.In, batch).ToList())
                                    .ToArray();
        }
        
        public License GetLicense()
        {
            return null;
        }

        /// <summary>
        /// Adds a "Default Lifecycle" for each non-default space whose exported lifecycles have
        /// none of that name, with id "Lifecycles-0".
        /// </summary>
        public IEnumerable<Lifecycle> GetLifecycles()
        {
            var defaults = new List<Lifecycle>();

            foreach (var s in spaces.Value.Where(s => s.Id != DefaultIdentifiers.DefaultSpaceId))
            {
                if (lifecycles.Value.Any(x => x.SpaceId == s.Id && x.Name == "Default Lifecycle")) continue;
                defaults.Add(new Lifecycle(s.Id) { Name = "Default Lifecycle" }.WithId("Lifecycles-0"));
            }

            return lifecycles.Value.Union(defaults);
        }

        /// <summary>
        /// Exports the machine policies used by exported targets and workers, plus a default policy
        /// for each non-default space that lacks one.
        /// </summary>
        public IEnumerable<MachinePolicy> GetMachinePolicies()
        {
            Log.Info("Loading machine policies...");
            // Reading both lists forces targets and workers to load; with machines ignored both
            // are empty, so only default policies remain.
            var deploymentTargetMachinePolicyIds = deploymentTargets.Value.Select(machine => machine.MachinePolicyId);
            var workerMachinePolicyIds = workers.Value.Select(machine => machine.MachinePolicyId);
            var usedPolicies = transaction.Query<MachinePolicy>().Where(nameof(MachinePolicy.Id), ArraySqlOperand.In, deploymentTargetMachinePolicyIds.Union(workerMachinePolicyIds)).ToList();

            var defaults = new List<MachinePolicy>();

            foreach (var s in spaces.Value.Where(s => s.Id != DefaultIdentifiers.DefaultSpaceId))
            {
                if (usedPolicies.Any(x => x.SpaceId == s.Id && x.Name == "Default Machine Policy")) continue;
                // The default policy is built in full here: inline health check scripts, machines
                // expected online and never deleted, and Calamari updated on deployment while
                // Tentacle is never updated.
                defaults.Add(new MachinePolicy(s.Id)
                {
                    Name = "Default Machine Policy",
                    IsDefault = true,
                    Description = "This policy is automatically applied to machines that are created when no policy is specified.  Any other machine policies will inherit this policy's custom health check scripts unless they specify their own.",
                    MachineHealthCheckPolicy = new MachineHealthCheckPolicy
                    {
                        TentacleEndpointHealthCheckPolicy = new MachineScriptPolicy { RunType = MachineScriptPolicyRunType.Inline, ScriptBody = ResourceReader.Read<PartialExportDataSource>(".Scripts.HealthCheckScript.ps1") },
                        SshEndpointHealthCheckPolicy = new MachineScriptPolicy { RunType = MachineScriptPolicyRunType.Inline, ScriptBody = "" }
                    },
                    MachineConnectivityPolicy = new MachineConnectivityPolicy { MachineConnectivityBehavior = MachineConnectivityBehavior.ExpectedToBeOnline },
                    MachineCleanupPolicy = new MachineCleanupPolicy { 
                        DeleteMachinesBehavior = DeleteMachinesBehavior.DoNotDelete,
                        DeleteMachinesElapsedTimeSpan = TimeSpan.Zero
                    },
                    MachineUpdatePolicy = new MachineUpdatePolicy {
                        CalamariUpdateBehavior = CalamariUpdateBehavior.UpdateOnDeployment,
                        TentacleUpdateBehavior = TentacleUpdateBehavior.Never,
                        TentacleUpdateAccountId = null
                    }
                }.WithId("MachinePolicies-0"));
            }

            return usedPolicies.Union(defaults);
        }

        public IEnumerable<DeploymentTarget> GetMachines()
        {
            return deploymentTargets.Value;
        }

        /// <summary>
        /// Loads the links between exported targets and exported deployments; empty when machines
        /// are ignored or deployments are not exported. The log line is written before this check.
        /// </summary>
        public IEnumerable<DeploymentRelatedMachine> GetDeploymentRelatedMachines()
        {
            Log.Info("Loading deployment related machines...");
            if (configuration.IgnoreMachines || !configuration.ShouldExportDeploymentsAndChildren())
                return new DeploymentRelatedMachine[0];
            
            // Both id lists are cut into batches of 1000 so that each query's two IN lists stay
            // bounded.
            var deploymentTargetIdBatches = deploymentTargets.Value.Select(m => m.Id).BatchWithBlockSize(1000);
                
            var deploymentIdBatches = GetDeployments().Select(d => d.Id).BatchWithBlockSize(1000);

            // Every target batch is paired with every deployment batch and each pair is queried
            // once: 2500 targets and 1500 deployments give 3 × 2 = 6 queries.
            return deploymentTargetIdBatches
                   .SelectMany(deploymentTargetIdBatch => deploymentIdBatches,
                       (deploymentTargetIdBatch, deploymentIdBatch) => new
                       {
                           deploymentTargetIdBatch,
                           deploymentIdBatch
                       })
                   .SelectMany(
                       a => transaction.Query<DeploymentRelatedMachine>()
                                       .Where(nameof(DeploymentRelatedMachine.MachineId), ArraySqlOperand.In, a.deploymentTargetIdBatch)
                                       .Where(nameof(DeploymentRelatedMachine.DeploymentId), ArraySqlOperand.In, a.deploymentIdBatch)
                                       .ToList(),
                       (a, results) => results);
        }
        
        public IEnumerable<Worker> GetWorkers()
        {
            return workers.Value;
        }

        /// <summary>
        /// Exports the groups of the exported projects, plus a "Default Project Group" with id
        /// "ProjectGroups-0" for each non-default space that lacks one.
        /// </summary>
        public IEnumerable<ProjectGroup> GetProjectGroups()
        {
            Log.Info("Loading project groups...");
            var projectGroups = transaction.Query<ProjectGroup>().Where(nameof(ProjectGroup.Id), ArraySqlOperand.In, projects.Select(p => p.ProjectGroupId).Distinct()).ToList();
            var defaults = new List<ProjectGroup>();

            foreach (var s in spaces.Value.Where(s => s.Id != DefaultIdentifiers.DefaultSpaceId))
            {
                if (projectGroups.Any(x => x.SpaceId == s.Id && x.Name == "Default Project Group")) continue;
                defaults.Add(new ProjectGroup(s.Id, "Default Project Group") { Description = "" }.WithId("ProjectGroups-0"));
            }

            return projectGroups.Union(defaults);
        }

        public IEnumerable<Project> GetProjects()
        {
            return projects;
        }

        public IEnumerable<Release> GetReleases()
        {
            return releases;
        }

        /// <summary>
        /// Exports the deploy tasks of the exported deployments; empty when deployments and their
        /// children are not exported.
        /// </summary>
        public IEnumerable<ServerTask> GetServerTasks()
        {
            if (!configuration.ShouldExportDeploymentsAndChildren())
                return new ServerTask[0];

            Log.Info("Loading server tasks...");
            // A hash set keeps each task's deployment lookup constant-time while every task of the
            // exported projects is checked.
            var deploymentIds = deployments.Value.Select(d => d.Id).ToHashSet();
            
            return projectIds.BatchWithBlockSize().SelectMany(batch => transaction.Query<ServerTask>().Where(nameof(ServerTask.ProjectId), ArraySqlOperand.In, batch).ToList())
                             .Where(task =>
                             {
                                 // Only tasks named exactly "Deploy" are kept, and only when their
                                 // DeploymentId argument names a loaded deployment. Tasks without
                                 // that argument are dropped.
                                 if (!task.Name.Equals("Deploy"))
                                     return false;
                                 if (!task.Arguments.TryGetValue(Deploy.Arguments.DeploymentId, out var element))
                                     return false;
                                 var deploymentId = element.Value<string>();
                                 return deploymentIds.Contains(deploymentId);
                             });
        }

        public SmtpConfiguration GetSmtpConfiguration()
        {
            return null;
        }

        public IEnumerable<Subscription> GetSubscriptions()
        {
            return new Subscription[0];
        }

        public IEnumerable<Space> GetSpaces()
        {
            return spaces.Value;
        }

        /// <summary>
        /// Deferred iterator that yields, for each non-default space, a role that gives the
        /// administrators team the space manager role in that space, each with id
        /// "ScopedUserRoles-0".
        /// </summary>
        public IEnumerable<ScopedUserRole> GetScopedUserRoles()
        {
            foreach (var s in spaces.Value.Where(s => s.Id != DefaultIdentifiers.DefaultSpaceId)) yield return new ScopedUserRole { UserRoleId = "userroles-spacemanager", TeamId = Team.OctopusAdministratorsTeamId, SpaceId = s.Id }.WithId("ScopedUserRoles-0");
        }

        /// <summary>
        /// Yields a space managers team per non-default space, then the administrators team loaded
        /// once by id, but only when there is at least one such space.
        /// </summary>
        public IEnumerable<Team> GetTeams()
        {
            foreach (var s in spaces.Value.Where(s => s.Id != DefaultIdentifiers.DefaultSpaceId)) yield return new Team(s.Id, Team.SpaceManagerTeamName).WithId(Team.SpaceManagersTeamIdFor(s.Id));
            if (spaces.Value.Any(s => s.Id != DefaultIdentifiers.DefaultSpaceId))
                yield return transaction.Load<Team>(Team.OctopusAdministratorsTeamId);
        }

        public IEnumerable<Tenant> GetTenants()
        {
            return tenants.Value;
        }

        /// <summary>
        /// Returns the variables of one tenant whose owner is an exported project or a library
        /// variable set included by an exported project.
        /// </summary>
        public IEnumerable<TenantVariable> GetTenantVariables(string tenantId)
        {
            Log.Info("Loading tenant variables...");
            return transaction.Query<TenantVariable>()
                              .Where(nameof(TenantVariable.TenantId), UnarySqlOperand.Eq, tenantId)
                              .Stream()
                              .Where(tv => projectIds.Contains(tv.OwnerId) ||
                                           projects.SelectMany(p => p.IncludedLibraryVariableSetIds).Contains(tv.OwnerId));
        }

        /// <summary>
        /// The space manager role is exported only when a non-default space is exported, matching
        /// the scoped roles and teams that refer to it.
        /// </summary>
        public IEnumerable<UserRole> GetUserRoles()
        {
            if (spaces.Value.Any(s => s.Id != DefaultIdentifiers.DefaultSpaceId)) return transaction.Query<UserRole>().Where(nameof(UserRole.Id), UnarySqlOperand.Eq, "userroles-spacemanager").Stream();
            return new UserRole[0];
        }

        public IEnumerable<User> GetUsers()
        {
            return new User[0];
        }
    }
}
