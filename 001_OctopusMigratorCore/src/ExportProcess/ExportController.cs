/*
 * Exports a server's stored data and settings from a relational store into a tree of JSON files,
 * script files, attachments and, optionally, task logs under the configured directory. Export is
 * the only entry point that sets up the shared state. It prepares the directory, opens one
 * transaction, picks a full or partial data source and records an event, then calls the writers in
 * a fixed order and commits. Every writer sends documents through WriteFile, which serializes them
 * to JSON, replaces the target file through the file system abstraction and copies any
 * attachments. Each returned ReplaceStatus is tallied in the shared ExportResult under a category
 * label. Per-item try/catch blocks in the channel, trigger, deployment, release and library
 * snapshot writers turn single failures into error counts, while failures anywhere else leave
 * Export before the commit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Nevermore;
using Nevermore.Contracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Attachments;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Extensions;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Server;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Tasks;
using Octopus.Core.Validation;
using Octopus.Core.Variables;
using Octopus.Core.Versioning;
using Octopus.Core.WebPortal;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Time;

namespace Octopus.Migrator.Core.ExportProcess
{
    /// <summary>
    /// Keeps one export run's state in mutable fields. Each call to Export replaces result,
    /// dataSource and transaction, so the writers only see valid state while Export is running.
    /// </summary>
    public class ExportController
    {
        internal static readonly ILogWithContext Log = Octopus.Shared.Diagnostics.Log.Octopus();
        
        private readonly ExporterConfiguration configuration;
        private readonly IRawRelationalStore sourceStore;
        private readonly IAttachmentStore attachmentStore;
        private readonly IOctopusFileSystem fileSystem;
        private readonly IClock clock;
        private readonly IActivityLogConfigurationStore activityLogConfigurationStore;
        private readonly IEventStore eventStore;
        /// <summary>
        /// Assigned by Export's using block and read by every writer. After Export returns, it
        /// refers to a disposed transaction.
        /// </summary>
        private IRelationalTransaction transaction;
        /// <summary>
        /// Chosen by GetDataSource from the configuration type. Writers call back into it for
        /// related lists, such as GetProjects in WriteDeployments and WriteReleases.
        /// </summary>
        private IExportDataSource dataSource;
        /// <summary>
        /// A fresh instance is created on each Export call. Statuses returned by WriteFile and the
        /// errors caught by writers are counted here under a category and an optional parent label.
        /// </summary>
        private ExportResult result;

        /// <summary>
        /// Only stores the dependencies; no file or store access happens until Export runs.
        /// </summary>
        public ExportController(
            ExporterConfiguration configuration, 
            IRawRelationalStore sourceStore, 
            IAttachmentStore attachmentStore, 
            IOctopusFileSystem fileSystem, 
            IClock clock, 
            IActivityLogConfigurationStore activityLogConfigurationStore, 
            IEventStore eventStore)
        {
            this.configuration = configuration;
            this.sourceStore = sourceStore;
            this.attachmentStore = attachmentStore;
            this.fileSystem = fileSystem;
            this.clock = clock;
            this.activityLogConfigurationStore = activityLogConfigurationStore;
            this.eventStore = eventStore;
        }

        /// <summary>
        /// Runs the whole export in one pass and returns the tallied result. The order matters: the
        /// directory is prepared before any file is written, and the data source must exist before
        /// BuildEvent reads it. Commit runs last, so an exception from any writer leaves the using
        /// block without committing the stored event, while files already written stay on disk.
        /// </summary>
        public ExportResult Export()
        {
            // The informational version is read from the assembly holding ExportResult and is only
            // logged. The metadata below records the numeric version of this class's own assembly.
            var assemblyVersion = typeof(ExportResult).Assembly.GetInformationalVersion();
            Log.Info($"Migrator assembly version {assemblyVersion}");

            // Captured before the directory is prepared, so its local time marks the start of the
            // run. It is written as metadata.json once the transaction is open.
            var metadata = new ServerMetadata(Environment.MachineName, GetType().Assembly.GetName().Version,
                clock.GetLocalTime());
            
            // Runs outside the transaction. When CleanDirectory is set, earlier output is deleted
            // before any new file is written.
            PrepareDirectory();

            using (transaction = sourceStore.BeginTransaction())
            {
                // Reset here so that counts from an earlier call on the same instance are not
                // mixed into this run.
                result = new ExportResult();
                
                dataSource = GetDataSource();
                // The event goes through the same transaction as the reads, so it is only
                // committed when the Commit call below is reached.
                eventStore.Store(transaction, BuildEvent(configuration, dataSource));

                WriteFile(configuration.Directory, "metadata.json", metadata);
                // Each project also writes its variable set, deployment process, inline scripts,
                // channels and triggers. None of this is wrapped in a try/catch, so a failure here
                // stops the export.
                WriteProjects(dataSource.GetProjects());
                Write("ProjectGroup", dataSource.GetProjectGroups());
                WriteCommunityActionTemplates(dataSource.GetCommunityActionTemplates());
                WriteLibraryVariableSets(dataSource.GetLibraryVariableSets());
                WriteActionTemplates(dataSource.GetActionTemplates());
                WriteActionTemplateVersions(dataSource.GetActionTemplateVersions());
                WriteDeployments(dataSource.GetDeployments());
                WriteReleases(dataSource.GetReleases());
                Write("Lifecycle", dataSource.GetLifecycles());
                Write("Environment", dataSource.GetEnvironments());
                Write("WorkerPool", dataSource.GetWorkerPools());
                Write("Feed", dataSource.GetFeeds());
                Write("Proxy", dataSource.GetProxies());
                WriteTenants(dataSource.GetTenants());
                // Tag sets are read straight from the transaction instead of the data source, so a
                // partial export still writes every stored tag set.
                Write("TagSet", transaction.Query<TagSet>().Stream());
                Write("Machine", dataSource.GetMachines());
                Write("DeploymentRelatedMachine", dataSource.GetDeploymentRelatedMachines());
                Write("Worker", dataSource.GetWorkers());
                Write("Account", dataSource.GetAccounts());
                Write("MachinePolicy", dataSource.GetMachinePolicies());
                // PreferId names each file by document Id rather than by name, so same-named tasks
                // in one space get separate files as long as their Ids differ.
                Write("ServerTask", dataSource.GetServerTasks(), ExportFileNameOption.PreferId);
                Write("Event", dataSource.GetEvents());
                Write("Team", dataSource.GetTeams());
                Write("ScopedUserRole", dataSource.GetScopedUserRoles());
                Write("User", dataSource.GetUsers());
                Write("Subscriptions", dataSource.GetSubscriptions());
                Write("Space", dataSource.GetSpaces());
                Write("Certificate", dataSource.GetCertificates(), ExportFileNameOption.PreferId);
                Write("UserRole", dataSource.GetUserRoles());
                WriteApiKeys(dataSource.GetApiKeys());
                // This writer and the configuration writers after it return without writing a file
                // or adding a count when nothing is stored.
                WriteCertificateConfig();
                WriteLicenseConfig();
                WriteSmtpConfig();
                WriteFeaturesConfig();
                WriteServerConfig();
                WriteWebConfig();
                WriteExtensionsConfig();
                // Task logs are copied last, and only when IncludeTaskLogs is set.
                CopyActivityLogs();

                // Reached only when every writer has returned. Exceptions caught inside the
                // per-item writers do not prevent it.
                transaction.Commit();
                ReportStatistics(result, "Results of export");
                return result;
            }
        }

        /// <summary>
        /// Makes sure the output directory exists, then either empties it or only warns when it
        /// already holds files. In the warning case, old files stay, and any file at a path a
        /// writer uses is replaced.
        /// </summary>
        private void PrepareDirectory()
        {
            var directory = configuration.Directory;
            Log.InfoFormat("Exporting to '{0}'", directory);
            
            fileSystem.EnsureDirectoryExists(directory);

            if (configuration.CleanDirectory)
            {
                fileSystem.PurgeDirectory(configuration.Directory, DeletionOptions.TryThreeTimes);
            }
            else
            {
                if (!fileSystem.DirectoryIsEmpty(directory))
                {
                    Log.Warn("Output directory is not empty, this may have unintended consequences");
                }
            }
        }

        /// <summary>
        /// Builds the audit event text from the data source. For example, a partial export of
        /// projects Web and Api with at least one release reads "Exported copy of configuration for
        /// Web Api with releases matching &lt;expression&gt; to &lt;directory&gt;". A full export
        /// reads "Exported entire copy of configuration to &lt;directory&gt;". The configuration's
        /// ToString becomes the details. GetProjects and GetReleases are enumerated here separately
        /// from the writers.
        /// </summary>
        private static Event BuildEvent(ExporterConfiguration configuration, IExportDataSource source)
        {
            var builder = Event.Build(EventCategory.BackupCompleted);
            if (configuration is PartialExporterConfiguration partialExporterConfiguration)
            {
                builder.Append("Exported copy of configuration for ");
                foreach (var project in source.GetProjects())
                {
                    builder.AppendReference(project.Name, project.Id).Append(" ");
                }

                // Any stops at the first release, so it does not read the whole list.
                if (source.GetReleases().Any())
                {
                    builder.Append("with releases matching " + partialExporterConfiguration.ReleaseExpression + " ");
                }
            }
            else
            {
                builder.Append("Exported entire copy of configuration ");
            }
            builder.Append("to " + configuration.Directory);
            return builder.WithDetails(configuration.ToString()).Build();
        }

        /// <summary>
        /// Any configuration that is not a PartialExporterConfiguration gets the unfiltered source.
        /// Both sources are built on the shared transaction, so transaction must already be open.
        /// </summary>
        private IExportDataSource GetDataSource()
        {
            if (!(configuration is PartialExporterConfiguration partialConfig))
            {
                return new UnfilteredExportDataSource(transaction);
            }

            return new PartialExportDataSource(transaction, partialConfig);
        }
		
        /// <summary>
        /// Writes each project's files into Projects\&lt;SpaceId&gt;.&lt;project name&gt;. For
        /// example, project Web in Spaces-1 gives Projects\Spaces-1.Web\Web.json,
        /// Web-VariableSet.json and Web-DeploymentProcess.json, plus any extracted scripts.
        /// </summary>
        private void WriteProjects(IEnumerable<Project> projects)
        {
            foreach (var project in projects)
            {
                var projectDirectory = ProjectDirectory(project);

                var projectDirectoryName = Path.Combine(configuration.Directory, "Projects", projectDirectory);
                var projectFileStatus = WriteFile(projectDirectoryName, project.Name + ".json", project);
                result.Increment(projectFileStatus, "Project");

                // The project's own variable set and process use LoadRequired. The snapshot
                // writers below use Load and handle a null result.
                var variableSet = transaction.LoadRequired<VariableSet>(project.VariableSetId);
                var variableSetFileStatus = WriteFile(projectDirectoryName, project.Name + "-VariableSet.json", variableSet);
                result.Increment(variableSetFileStatus, "VariableSet", "Project");

                var deploymentProcess = transaction.LoadRequired<DeploymentProcess>(project.DeploymentProcessId);
                // Must run before the process is serialized below. With ExtractToFiles it rewrites
                // script properties in the loaded process to file names, and those rewritten
                // values are what the JSON file holds.
                ProcessInlineScripts(project, deploymentProcess, projectDirectoryName, configuration.InlineScriptHandling);

                var deploymentProcessFileStatus = WriteFile(projectDirectoryName, project.Name + "-DeploymentProcess.json", deploymentProcess);
                result.Increment(deploymentProcessFileStatus, "DeploymentProcess", "Project");

                WriteChannels(project);
                WriteProjectTriggers(project);
            }
        }

        /// <summary>
        /// Writes each action's main script and custom scripts as separate files next to the
        /// project JSON. LeaveInline writes nothing. ExtractToFiles also swaps each script body in
        /// the action properties for its file name. Any other setting writes the files but leaves
        /// the bodies inline.
        /// </summary>
        private void ProcessInlineScripts(Project project, DeploymentProcess process, string directoryPath,
            ExporterConfiguration.InlineScriptBehaviour inlineScriptHandling)
        {
            if (inlineScriptHandling == ExporterConfiguration.InlineScriptBehaviour.LeaveInline) return;

            foreach (var step in process.Steps)
            {
                foreach (var action in step.Actions)
                {
                    // For example, project Web, step Deploy and action Run give the base name "Web
                    // - Deploy - Run", so the main script becomes "Web - Deploy - Run - Script"
                    // plus the syntax extension.
                    var baseFileName = project.Name + " - " + step.Name + " - " + action.Name;
                    // Actions without a syntax property are treated as PowerShell when picking the
                    // file extension.
                    var syntax = ScriptSyntaxMeta.PowerShell;
                    if (action.Properties.TryGetValue(SpecialVariables.Action.Script.Syntax, out var scriptSyntax))
                    {
                        syntax = ScriptSyntaxMeta.FromName(scriptSyntax.Value);
                    }

                    var scriptExtension = "." + syntax.Extension;
                    if (action.Properties.TryGetValue(SpecialVariables.Action.Script.ScriptBody, out var mainScript))
                    {
                        // MakeValid runs on the whole name because step and action names are part
                        // of it. The same value is what gets stored back into the property below.
                        var scriptFileName = PathSegmentValidator.MakeValid(baseFileName + " - Script" + scriptExtension);
                        WriteScript(directoryPath, scriptFileName, mainScript.Value);
                        if (inlineScriptHandling == ExporterConfiguration.InlineScriptBehaviour.ExtractToFiles)
                        {
                            action.Properties[SpecialVariables.Action.Script.ScriptBody] =
                                new PropertyValue(scriptFileName);
                        }
                    }

                    // Copies the matching entries first, so the loop below can assign into
                    // action.Properties without enumerating it at the same time.
                    var customScripts = action.Properties
                        .Where(a => a.Key.StartsWith(SpecialVariables.Action.CustomScripts.Prefix))
                        .ToArray();
                    foreach (var customScript in customScripts)
                    {
                        // Removing the prefix leaves the script's own name. Unlike the main
                        // script, no extension is appended to this file name.
                        var scriptName = customScript.Key.Replace(SpecialVariables.Action.CustomScripts.Prefix, "");
                        var scriptFileName = PathSegmentValidator.MakeValid($"{baseFileName} - {scriptName}");
                        WriteScript(directoryPath, scriptFileName, customScript.Value.Value);
                        if (inlineScriptHandling == ExporterConfiguration.InlineScriptBehaviour.ExtractToFiles)
                        {
                            action.Properties[customScript.Key] = new PropertyValue(scriptFileName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes each trigger of the project to ProjectTriggers\&lt;SpaceId&gt;.&lt;project
        /// name&gt;\&lt;trigger name&gt;.json. Each trigger has its own try/catch, so one failure
        /// is counted as an error and the rest still run.
        /// </summary>
        private void WriteProjectTriggers(Project project)
        {
            var projectTriggers = transaction.Query<ProjectTrigger>().Where("[ProjectId] = @projectId").Parameter("projectId", project.Id).Stream();
            foreach (var projectTrigger in projectTriggers)
            {
                try
                {
                    Log.VerboseFormat("Writing project trigger {0}", projectTrigger.Id);
                    
                    var projectDirectory = ProjectDirectory(project);
                    var projectTriggerDirectory = Path.Combine(configuration.Directory, "ProjectTriggers", projectDirectory);
                    var projectTriggerFileName = PathSegmentValidator.MakeValid(projectTrigger.Name + ".json");

                    var fileStatus = WriteFile(projectTriggerDirectory, projectTriggerFileName, projectTrigger);
                    result.Increment(fileStatus, "ProjectTrigger", "Project");
                }
                catch (Exception ex)
                {
                    result.Increment(ReplaceStatus.Error, "Could not write project trigger");
                    Log.Error(ex, "Could not write project trigger " + projectTrigger.Id);
                }
            }
        }

        /// <summary>
        /// Places each deployment under Deployments\&lt;project folder&gt;\&lt;deployment Id&gt;,
        /// with deployment.json and the variable-set and process snapshots beside it. The project
        /// is looked up in the data source's project list. A deployment whose ProjectId is not in
        /// that list makes First throw, and the catch turns that into an error count.
        /// </summary>
        private void WriteDeployments(IEnumerable<Deployment> deployments)
        {
            // ToList reads the project list once instead of enumerating GetProjects for every
            // deployment.
            var projects = dataSource.GetProjects().ToList();

            foreach (var deployment in deployments)
            {
                try
                {
                    var project = projects.First(p => p.Id.Equals(deployment.ProjectId));

                    var projectDirectory = ProjectDirectory(project);
                    var deploymentDirectory = Path.Combine(configuration.Directory, "Deployments", projectDirectory, deployment.Id);
                    var deploymentFileStatus = WriteFile(deploymentDirectory, "deployment.json", deployment);
                    result.Increment(deploymentFileStatus, "Deployment");
                    
                    WriteVariableSetSnapshotForDeployment(deployment, deploymentDirectory);
                    WriteDeploymentProcessSnapshot(deployment, deploymentDirectory);
                }
                catch (Exception ex)
                {
                    result.Increment(ReplaceStatus.Error, "Could not write deployment");
                    Log.Error(ex, "Could not write deployment " + deployment.Id);
                }
            }
        }
        
        /// <summary>
        /// Uses Load rather than LoadRequired. A missing process gives null, which WriteFile
        /// reports as SkippedNull, and that status is still counted.
        /// </summary>
        private void WriteDeploymentProcessSnapshot(Deployment deployment, string directoryPath)
        {
            var deploymentProcessSnapshot = transaction.Load<DeploymentProcess>(deployment.DeploymentProcessId);
            var fileName = "deployment-process-snapshot.json";
            var fileStatus = WriteFile(directoryPath, fileName, deploymentProcessSnapshot);
            result.Increment(fileStatus, "DeploymentProcess", "DeploymentSnapshot");
        }
        
        /// <summary>
        /// Unlike the process snapshot, a missing variable-set snapshot returns early and adds no
        /// count at all.
        /// </summary>
        private void WriteVariableSetSnapshotForDeployment(Deployment deployment, string directoryPath)
        {
            var variableSetSnapshot = transaction.Load<VariableSet>(deployment.ManifestVariableSetId);
            if (variableSetSnapshot == null) return;
            
            var fileName = "variable-set-snapshot.json";
            var fileStatus = WriteFile(directoryPath, fileName, variableSetSnapshot);
            result.Increment(fileStatus, "VariableSet", "DeploymentSnapshot");
        }

        /// <summary>
        /// Places each release at Releases\&lt;project folder&gt;\&lt;channel name&gt;\&lt;release
        /// version&gt;, for example Releases\Spaces-1.Web\Default\1.2.0\release.json, with its
        /// snapshots beside it. The project and channel are both found with First. A release whose
        /// project is outside the data source's list, or whose channel is not found, throws into
        /// the catch and is counted as an error.
        /// </summary>
        private void WriteReleases(IEnumerable<Release> releases)
        {
            var projects = dataSource.GetProjects().ToList();
            // All channels are loaded once, unfiltered, and every release is matched against this
            // one list.
            var channels = transaction.Query<Channel>().ToList();
            
            foreach (var release in releases)
            {
                try
                {
                    Log.VerboseFormat("Writing release {0}", release.Id);

                    var project = projects.First(p => p.Id.Equals(release.ProjectId));
                    var channel = channels.First(p => p.Id.Equals(release.ChannelId));

                    var projectDirectory = ProjectDirectory(project);
                    var channelName = PathSegmentValidator.MakeValid(channel.Name);
                    // The release version goes into the path as it is, without MakeValid, unlike
                    // the channel name.
                    var releaseDirectory = Path.Combine(configuration.Directory, "Releases", projectDirectory, channelName, release.Version);
                    var releaseFileStatus = WriteFile(releaseDirectory, "release.json", release);
                    result.Increment(releaseFileStatus, "Release");
                    
                    WriteVariableSetSnapshotForRelease(release, releaseDirectory);
                    WriteDeploymentProcessSnapshot(release, releaseDirectory);
                }
                catch (Exception ex)
                {
                    result.Increment(ReplaceStatus.Error, "Could not write Release");
                    Log.Error(ex, "Could not write release " + release.Id);
                }
            }
        }

        /// <summary>
        /// Writes the same file name as the deployment overload, but into the release folder, and
        /// counts it under ReleaseSnapshot.
        /// </summary>
        private void WriteDeploymentProcessSnapshot(Release release, string directoryPath)
        {
            Log.VerboseFormat("  Writing deployment process snapshots for release {0}", release.Id);

            var deploymentProcessSnapshot = transaction.Load<DeploymentProcess>(release.ProjectDeploymentProcessSnapshotId);
            var fileName = "deployment-process-snapshot.json";
            var fileStatus = WriteFile(directoryPath, fileName, deploymentProcessSnapshot);
            result.Increment(fileStatus, "DeploymentProcess", "ReleaseSnapshot");
        }

        /// <summary>
        /// Writes the release's project variable-set snapshot, then every library variable-set
        /// snapshot it references, into a folder shared by all releases of the project. Unlike the
        /// deployment version, a null project snapshot does not return early; WriteFile reports it
        /// as SkippedNull.
        /// </summary>
        private void WriteVariableSetSnapshotForRelease(Release release, string directoryPath)
        {
            Log.VerboseFormat("  Writing variable set snapshots for release {0}", release.Id);
            var variableSetSnapshot = transaction.Load<VariableSet>(release.ProjectVariableSetSnapshotId);
            var fileName = "variable-set-snapshot.json";
            var fileStatus = WriteFile(directoryPath, fileName, variableSetSnapshot);
            result.Increment(fileStatus, "VariableSet", "ProjectReleaseSnapshot");
            
            // This climbs two levels from the release folder to the project folder. Example:
            // Releases\Spaces-1.Web\Default\1.2.0 gives
            // Releases\Spaces-1.Web\LibraryVariableSetSnapshots, so every release of a project
            // shares this folder.
            var libraryDirectoryName = Path.Combine(directoryPath, "..", "..", "LibraryVariableSetSnapshots");
            foreach (var snapshot in release.LibraryVariableSetSnapshots)
            {
                // Each library snapshot has its own try/catch, so a failed one is counted and
                // logged and the next one still runs.
                try
                {
                    // Both ids are checked before skipping, so a snapshot missing both adds two
                    // error counts.
                    var missingInfo = false;
                    if (String.IsNullOrEmpty(snapshot.VariableSetSnapshotId))
                    {
                        result.Increment(ReplaceStatus.Error, "Missing VariableSetSnapshotId");
                        Log.ErrorFormat("Missing variable set id in snapshot for " + release.Id);
                        missingInfo = true;
                    }
                    if (String.IsNullOrEmpty(snapshot.LibraryVariableSetId))
                    {
                        result.Increment(ReplaceStatus.Error, "Missing LibraryVariableSetId");
                        Log.ErrorFormat("Missing library variable set id in snapshot for " + release.Id);
                        missingInfo = true;
                    }
                    if (missingInfo) continue;

                    var variableSetForSnapshot = transaction.Load<VariableSet>(snapshot.VariableSetSnapshotId);
                    var libraryVariableSetForSnapshot = transaction.Load<LibraryVariableSet>(snapshot.LibraryVariableSetId);

                    // If either Load returned null, reading Version or Name throws and the catch
                    // counts it. For example, library Shared at version 3 gives
                    // Shared-variable-set-snapshot-v3.json and
                    // Shared-libraryvariable-set-snapshot-v3.json. Releases that use that same
                    // library version write the same two paths, so later writes replace earlier
                    // ones.
                    var versionNumber = variableSetForSnapshot.Version;
                    var libraryName = libraryVariableSetForSnapshot.Name;
                    var fileNameForSnapshotVariableSet =
                        $"{libraryName}-variable-set-snapshot-v{versionNumber}.json";
                    var fileNameForLibraryVarSet =
                        $"{libraryName}-libraryvariable-set-snapshot-v{versionNumber}.json";
                    var snapshotVariableSetStatus = WriteFile(libraryDirectoryName, fileNameForSnapshotVariableSet,
                        variableSetForSnapshot);
                    WriteFile(libraryDirectoryName, fileNameForLibraryVarSet,
                        libraryVariableSetForSnapshot);
                    
                    result.Increment(snapshotVariableSetStatus, "VariableSet", "LibraryReleaseSnapshot");
                }
                catch (Exception ex)
                {
                    result.Increment(ReplaceStatus.Error, "Could not write VariableSetSnapshot for Release");
                    Log.Error(ex, "Could not write library variableset snapshot for " + release.Id);
                }
            }
        }

        /// <summary>
        /// Drives the lazy WriteDocuments sequence. This foreach is what actually causes the files
        /// to be written, and each status is counted under the singular noun.
        /// </summary>
        protected void Write(string singularNoun, IEnumerable<IId> documents, ExportFileNameOption fileNameOption = ExportFileNameOption.PreferName)
        {
            foreach (var status in WriteDocuments(singularNoun, documents, fileNameOption))
                result.Increment(status, singularNoun);
        }

        /// <summary>
        /// Writes each channel to Channels\&lt;SpaceId&gt;.&lt;project name&gt;\&lt;channel
        /// name&gt;.json, for example Channels\Spaces-1.Web\Default.json. The per-channel try/catch
        /// counts a failure under "Could not write Channel" and moves on to the next channel.
        /// </summary>
        protected void WriteChannels(Project project)
        {
            var channels = transaction.Query<Channel>().Where("[ProjectId] = @projectId").Parameter("projectId", project.Id).Stream();
            foreach (var channel in channels)
            {
                try
                {
                    Log.VerboseFormat("Writing channel {0}", channel.Id);

                    var projectDirectory = ProjectDirectory(project);
                    var channelDirectory = Path.Combine(configuration.Directory, "Channels", projectDirectory);
                    var fileName = PathSegmentValidator.MakeValid(channel.Name + ".json");

                    var fileStatus = WriteFile(channelDirectory, fileName, channel);
                    result.Increment(fileStatus, "Channel");
                }
                catch (Exception ex)
                {
                    result.Increment(ReplaceStatus.Error, "Could not write Channel");
                    Log.Error(ex, "Could not write channel " + channel.Id);
                }
            }
        }

        /// <summary>
        /// Prefixes a path segment with the document's space, so Spaces-1 and Web give
        /// "Spaces-1.Web". A null SpaceId concatenates as empty and gives ".Web", unlike
        /// WriteDocuments, which substitutes "system".
        /// </summary>
        string WithSpaceId(IHaveSpace doc, string path)
        {
            return doc.SpaceId + "." + path;
        }
        
        /// <summary>
        /// Shared by the project, channel, trigger, deployment and release writers, so every output
        /// for one project lands under the same folder name in each top-level folder.
        /// </summary>
        string ProjectDirectory(Project project)
        {
            return WithSpaceId(project, PathSegmentValidator.MakeValid(project.Name));
        }

        /// <summary>
        /// Tenants\&lt;SpaceId&gt;.&lt;tenant name&gt;\ holds the tenant JSON and one file per
        /// tenant variable, named "&lt;tenant name&gt;-variables-&lt;variable Id&gt;.json". There
        /// is no try/catch here, so a failure ends the export.
        /// </summary>
        void WriteTenants(IEnumerable<Tenant> tenants)
        {
            foreach (var tenant in tenants)
            {
                var tenantDirectory = Path.Combine(configuration.Directory, "Tenants",
                    WithSpaceId(tenant, PathSegmentValidator.MakeValid(tenant.Name)));
                var tenantFileStatus = WriteFile(tenantDirectory, tenant.Name + ".json", tenant);
                result.Increment(tenantFileStatus, "Tenant");

                var variables = dataSource.GetTenantVariables(tenant.Id);
                foreach (var tenantVariable in variables)
                {
                    var tenantVariableFileStatus =
                        WriteFile(tenantDirectory, tenant.Name + "-variables-" + tenantVariable.Id + ".json",
                            tenantVariable);
                    result.Increment(tenantVariableFileStatus, "TenantVariable");
                }
            }
        }

        /// <summary>
        /// Community templates are written flat into CommunityActionTemplates, named only by
        /// template name with no space prefix.
        /// </summary>
        private void WriteCommunityActionTemplates(IEnumerable<CommunityActionTemplate> communityActionTemplates)
        {
            var communityActionTemplateDirectory = Path.Combine(configuration.Directory, "CommunityActionTemplates");
            foreach (var communityActionTemplate in communityActionTemplates)
            {
                var templateFileStatus = WriteFile(communityActionTemplateDirectory, communityActionTemplate.Name + ".json", communityActionTemplate);
                result.Increment(templateFileStatus, "CommunityActionStepTemplate");
            }
        }

        /// <summary>
        /// For each library variable set, writes its definition and its variable set side by side,
        /// for example LibraryVariableSets\Spaces-1.Shared.json and
        /// Spaces-1.Shared-VariableSet.json.
        /// </summary>
        private void WriteLibraryVariableSets(IEnumerable<LibraryVariableSet> libraryVariableSets)
        {
            var libraryDirectoryName = Path.Combine(configuration.Directory, "LibraryVariableSets");
            foreach (var libraryVariableSet in libraryVariableSets)
            {
                var variableSet = transaction.LoadRequired<VariableSet>(libraryVariableSet.VariableSetId);

                var setFileStatus = WriteFile(libraryDirectoryName, WithSpaceId(libraryVariableSet, libraryVariableSet.Name.Trim()) + ".json", libraryVariableSet);
                result.Increment(setFileStatus, "LibraryVariableSet");
                
                var variableSetFileStatus = WriteFile(libraryDirectoryName, WithSpaceId(libraryVariableSet, libraryVariableSet.Name) + "-VariableSet.json", variableSet);
                result.Increment(variableSetFileStatus, "VariableSet", "Library");
            }
        }
		
        /// <summary>
        /// Writes each template to ActionTemplates\&lt;SpaceId&gt;.&lt;name&gt;.json. The name only
        /// passes through MakeValid as part of the whole file name inside WriteAnyObjectToFile.
        /// </summary>
        private void WriteActionTemplates(IEnumerable<ActionTemplate> actionTemplates)
        {
            var actionTemplateDirectory = Path.Combine(configuration.Directory, "ActionTemplates");
            foreach (var template in actionTemplates)
            {
                var templateFileStatus = WriteFile(actionTemplateDirectory, WithSpaceId(template, template.Name) + ".json", template);
                result.Increment(templateFileStatus, "ActionTemplate");
            }
        }
        
        /// <summary>
        /// Groups versions by template. For example, version 4 of template Notify in Spaces-1 goes
        /// to ActionTemplateVersions\Spaces-1.Notify\4.json.
        /// </summary>
        private void WriteActionTemplateVersions(IEnumerable<ActionTemplateVersion> actionTemplateVersions)
        {
            foreach (var version in actionTemplateVersions)
            {
                var templateDirectory = WithSpaceId(version, PathSegmentValidator.MakeValid(version.Name));
                
                var actionTemplateVersionDirectory = Path.Combine(configuration.Directory, "ActionTemplateVersions", templateDirectory);
                

                var templateFileStatus = WriteFile(actionTemplateVersionDirectory, $"{version.Version}" + ".json", version);
                result.Increment(templateFileStatus, "ActionTemplateVersion");
            }
        }

        private void CopyActivityLogs()
        {
            if (configuration.IncludeTaskLogs)
            {
                CopyLogsDirectory(activityLogConfigurationStore.GetLogDirectory());
            }
        }

        /// <summary>
        /// ToList lets Any and the loop share one read of the data source. An empty list returns
        /// before logging, so this method creates no Configuration folder.
        /// </summary>
        private void WriteCertificateConfig()
        {
            var certificateConfigs = dataSource.GetCertificateConfiguration().ToList();
            
            if (!certificateConfigs.Any())
            {
                return;
            }

            Log.Verbose("Writing Certificate Configuration");
            foreach(var certificateConfig in certificateConfigs)
            {
                // Each certificate configuration is named by its Id inside the shared
                // Configuration folder.
                var fileStatus = WriteFile(Path.Combine(configuration.Directory, "Configuration"), certificateConfig.Id + ".json", certificateConfig);
                result.Increment(fileStatus, "CertificateConfiguration");
            }            
        }        

        /// <summary>
        /// A null license writes nothing and adds no count. Otherwise the file is always
        /// Configuration\license.json; SMTP settings below follow the same pattern with smtp.json.
        /// </summary>
        private void WriteLicenseConfig()
        {
            var license = dataSource.GetLicense();
            
            if (license == null)
            {
                return;
            }

            Log.Verbose("Writing license");
            var fileStatus = WriteFile(Path.Combine(configuration.Directory, "Configuration"), "license.json", license);
            result.Increment(fileStatus, "License");
        }

        private void WriteSmtpConfig()
        {
            var smtpConfig = dataSource.GetSmtpConfiguration();

            if (smtpConfig == null)
            {
                return;
            }

            Log.Verbose("Writing smtp config");
            var fileStatus = WriteFile(Path.Combine(configuration.Directory, "Configuration"), "smtp.json", smtpConfig);
            result.Increment(fileStatus, "SmtpConfiguration");
        }

        /// <summary>
        /// API keys are named only by Id, so no space prefix appears in these file names.
        /// </summary>
        private void WriteApiKeys(IEnumerable<ApiKey> documents)
        {
            var outputFolder = Path.Combine(configuration.Directory, "ApiKeys");
            foreach (var key in documents)
            {
                var fileName = key.Id + ".json";
                var fileStatus = WriteFile(outputFolder, fileName, key);
                result.Increment(fileStatus, "ApiKey");
            }
        }

        /// <summary>
        /// Features, server and web portal settings are single documents loaded by a SingletonId
        /// straight from the transaction. A null result means none is stored, and the method
        /// returns without a file or a count.
        /// </summary>
        private void WriteFeaturesConfig()
        {
            var features = transaction.Load<FeaturesConfiguration>(FeaturesConfiguration.SingletonId);
            if (features == null)
            {
                return;
            }

            Log.Verbose("Writing features config");
            var fileStatus = WriteFile(Path.Combine(configuration.Directory, "Configuration"), "features.json", features);
            result.Increment(fileStatus, "FeaturesConfiguration");
        }

        private void WriteServerConfig()
        {
            var serverConfiguration = transaction.Load<ServerConfiguration>(ServerConfiguration.SingletonId);
            if (serverConfiguration == null)
            {
                return;
            }

            Log.Verbose("Writing server config");
            var fileStatus = WriteFile(Path.Combine(configuration.Directory, "Configuration"), "server.json", serverConfiguration);
            result.Increment(fileStatus, "ServerConfiguration");
        }

        private void WriteWebConfig()
        {
            var webPortalConfiguration = transaction.Load<WebPortalConfiguration>(WebPortalConfigurationStore.SingletonId);
            if (webPortalConfiguration == null)
            {
                return;
            }

            Log.Verbose("Writing web portal config");
            var fileStatus = WriteFile(Path.Combine(this.configuration.Directory, "Configuration"), "webportal.json", webPortalConfiguration);
            result.Increment(fileStatus, "WebPortalConfiguration");
        }

        /// <summary>
        /// Every stored extension configuration goes to ExtensionConfigurations\&lt;Name&gt;.json
        /// and is counted under its own label; for example, a configuration named Foo is counted as
        /// FooConfiguration.
        /// </summary>
        private void WriteExtensionsConfig()
        {
            var configurations = transaction.Query<ExtensionConfiguration>().ToList();

            foreach (var config in configurations)
            {
                Log.Verbose("Writing " + config.Name + " config");
                var fileStatus = WriteFile(Path.Combine(this.configuration.Directory, "ExtensionConfigurations"), config.Name + ".json", config);
                result.Increment(fileStatus, config.Name + "Configuration");
            }
        }
        
        /// <summary>
        /// Logs a blank line and the title, then the nested statistics text from ExportResult.
        /// </summary>
        private static void ReportStatistics(ExportResult result, string title)
        {
            Log.Info("");
            Log.Info(title);
            Log.Info(result.ToStringRecursive(0, 3, 3));
        }

        /// <summary>
        /// Chooses the name part of files written by WriteDocuments. PreferName still falls back to
        /// the Id when a document has no name or is not INamed.
        /// </summary>
        public enum ExportFileNameOption
        {
            PreferName,
            PreferId
        }
        
        /// <summary>
        /// Lazily writes each document to &lt;directory&gt;\&lt;noun&gt;s\&lt;space&gt;.&lt;name or
        /// Id&gt;.json, yielding each status as it goes, so nothing is written until the sequence
        /// is enumerated. For example, an Environment named Production in Spaces-1 goes to
        /// Environments\Spaces-1.Production.json.
        /// </summary>
        public IEnumerable<ReplaceStatus> WriteDocuments(string singularNoun, IEnumerable<IId> documents, ExportFileNameOption fileNameOption)
        {
            var plural = singularNoun + "s";
            var directoryPath = Path.Combine(configuration.Directory, plural);

            foreach (var document in documents)
            {
                var fileNameBuilder = new StringBuilder();
                if (document is IHaveSpace spaced)
                {
                    // A null SpaceId is also written as "system", the same as for documents
                    // without a space.
                    fileNameBuilder.Append(spaced.SpaceId ?? "system");
                }
                else
                {
                    fileNameBuilder.Append("system");
                }

                fileNameBuilder.Append(".");

                // Documents that share a space and a name map to the same path, so the later one
                // replaces the earlier one's file.
                if (document is INamed namedDocument && fileNameOption == ExportFileNameOption.PreferName)
                {
                    fileNameBuilder.Append(namedDocument.Name ?? document.Id);
                }
                else
                {
                    fileNameBuilder.Append(document?.Id);
                }

                fileNameBuilder.Append(".json");

                // WriteFile does the write and copies attachments. A null document yields
                // SkippedNull without touching the disk.
                yield return WriteFile(directoryPath, fileNameBuilder.ToString(), document);
            }
        }

        /// <summary>
        /// GetFullPath resolves a relative log directory against the process's current directory
        /// before the whole tree is copied into TaskLogs.
        /// </summary>
        public void CopyLogsDirectory(string logsDirectoryPath)
        {
            var fullPath = Path.GetFullPath(logsDirectoryPath);
            fileSystem.CopyDirectory(fullPath, Path.Combine(configuration.Directory, "TaskLogs"));
        }

        /// <summary>
        /// Writes one script as UTF-8 text and skips null, empty or whitespace-only scripts without
        /// counting them. It reads result, so it relies on Export having set it. Failures are
        /// logged and rethrown; ProcessInlineScripts and WriteProjects do not catch them, so the
        /// export stops.
        /// </summary>
        public void WriteScript(string directory, string filename, string script)
        {
            if (string.IsNullOrWhiteSpace(script))
                return;

            fileSystem.EnsureDirectoryExists(directory);

            var path = Path.Combine(directory, PathSegmentValidator.MakeValid(filename));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(script)))
            {
                try
                {
                    var status = fileSystem.Replace(path, ms);
                    Log.InfoFormat("  {0} {1}", status.ToString(), path);
                    result.Increment(status, "Script");
                }
                catch (Exception)
                {
                    Log.Error("Error writing " + path);
                    throw;
                }
            }
        }
        
        /// <summary>
        /// The single path through which documents reach disk. A null object returns SkippedNull
        /// before any directory is created. Otherwise the JSON file is written first and then the
        /// attachments. The returned status covers only the JSON file, since attachment results are
        /// only logged.
        /// </summary>
        public ReplaceStatus WriteFile(string directory, string filename, IId obj)
        {
            if (obj == null)
            {
                return ReplaceStatus.SkippedNull;
            }

            var status = WriteAnyObjectToFile(directory, filename, obj);

            ExportAttachments(obj);

            return status;
        }

        /// <summary>
        /// The directory is used as given; only the file name goes through MakeValid. The JSON is
        /// UTF-8 encoded in memory and handed to fileSystem.Replace, whose status is logged and
        /// returned.
        /// </summary>
        private ReplaceStatus WriteAnyObjectToFile(string directory, string filename, IId obj)
        {
            fileSystem.EnsureDirectoryExists(directory);

            var path = Path.Combine(directory, PathSegmentValidator.MakeValid(filename));

            var json = Serialize(obj);

            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var status = fileSystem.Replace(path, ms);
                Log.InfoFormat("  {0} {1}", status.ToString(), path);
                return status;
            }
        }

        /// <summary>
        /// Copies every attachment of the document into one shared Attachments folder, named
        /// "&lt;SpaceId&gt;.&lt;key&gt;" for space-scoped documents and by key alone otherwise.
        /// Blank keys, and keys for which the store returns null, are logged as warnings and
        /// skipped.
        /// </summary>
        private void ExportAttachments(IId obj)
        {
            if (obj is IHaveAttachments hasAttachments)
            {
                var targetDirectory = Path.Combine(configuration.Directory, "Attachments");
                // The folder is created even when the document's reference list is empty.
                fileSystem.EnsureDirectoryExists(targetDirectory);
                
                foreach (AttachmentReference attachmentReference in hasAttachments.AttachmentReferences)
                {
                    if (string.IsNullOrWhiteSpace(attachmentReference.Key))
                    {
                        Log.WarnFormat("One of the attachment keys was null or whitespace for {0}", obj.Id);
                        continue;
                    }
                    string path = obj is IHaveSpace spaceDocument
                        ? Path.Combine(targetDirectory, WithSpaceId(spaceDocument, attachmentReference.Key))
                        : Path.Combine(targetDirectory, attachmentReference.Key);
                    // The using disposes the download stream after Replace has copied it. A null
                    // download is allowed by using and is handled just below.
                    using (var attachmentDownload = attachmentStore.Get(attachmentReference.Key))
                    {
                        if (attachmentDownload == null)
                        {
                            Log.WarnFormat("One of the attachment files was not found for {0}. Expected to find it at {1}", obj.Id, path);
                            continue;
                        }
                        var attachmentReplacementStatus = fileSystem.Replace(path, attachmentDownload);
                        Log.InfoFormat("  {0} {1}", attachmentReplacementStatus.ToString(), path);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the JSON in memory with a serializer created from configuration.JsonSettings on
        /// each call.
        /// </summary>
        private string Serialize(IId obj)
        {
            using (var stringWriter = new StringWriter())
            using (var jsonWriter = new JsonTextWriter(stringWriter))
            {
                var serializer = JsonSerializer.Create(configuration.JsonSettings);
                // typeof(object) is passed as the declared type. If the settings use automatic
                // type-name handling, Json.NET then treats the runtime type as differing from the
                // declared one and writes a type name for the root.
                serializer.Serialize(jsonWriter, obj, typeof(object));
                // Flush pushes any buffered JSON into the StringWriter before its text is read.
                jsonWriter.Flush();
                return stringWriter.ToString();
            }
        }
    }
}
