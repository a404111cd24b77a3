/*
 * Turns imported deployment process documents into destination processes. GetKeyForSource keys
 * each document by its source id under IdentityMap.ToBeMatchedPrefix, while the destination side
 * is keyed by the process Id. Convert runs the base conversion, settles and remaps the owner, and
 * looks up the space's project feed once. It then runs a fixed sequence over every action of every
 * step: rename legacy package properties, polyfill packages, convert IIS bindings, convert legacy
 * action types, remap document references, and load script bodies from files beside the source
 * file. Frozen processes skip validation, and the injected file system is used only to read those
 * script files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FluentValidation;
using Nevermore;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.IisWebSites;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Projects;
using Octopus.Core.Packages;
using Octopus.Core.Persistence.NuGet;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Projects;
using Octopus.Core.UpgradeScripts;
using Octopus.Core.Variables;
using Octopus.Diagnostics;
using Octopus.Migrator.Core.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.DocumentImporters
{
#pragma warning disable 0618
    public class DeploymentProcessImporter : ConventionBasedImporter<DeploymentProcess>
    {
        /// <summary>
        /// Used only by ImportScriptsFromExtractedScriptFiles to test for and read script files in
        /// the source document's directory.
        /// </summary>
        private readonly IOctopusFileSystem fileSystem;
        /// <summary>
        /// Logged, added to the result's errors and counted as an error for each FTP action in a
        /// non-snapshot process; the action itself stays in the process and the import continues.
        /// </summary>
        private const string FtpErrorMessage = "FTP package deployment step must be removed from Project before next deployment";

        public DeploymentProcessImporter(IValidator<DeploymentProcess> validator, IOctopusFileSystem fileSystem) : base(validator)
        {
            this.fileSystem = fileSystem;
        }

        /// <summary>
        /// The owner comes from the JSON OwnerId field, or is derived from the source id when that
        /// field is absent. The key is the source id with IdentityMap.ToBeMatchedPrefix in front,
        /// scoped to the source space.
        /// </summary>
        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            var owner = source.Json.Value<string>("OwnerId") ?? IdManipulation.OwnerFromDeploymentProcessId(source.SourceId);
            var key = IdentityMap.ToBeMatchedPrefix + source.SourceId;
            return new KeyAndOwner
            {
                Key = new IdentityKey(source.SourceSpaceId, key),
                OwnerId = owner
            };
        }

        public override string GetKeyForDestination(Nevermore.IRelationalTransaction transaction, DeploymentProcess destination)
        {
            // Standard is ProjectID - but changing here because we need to have unique IDs
            return destination.Id;
        }

        protected override void ValidateDestinationDocument(DeploymentProcess destination, ImportedDocument source,
            ImportContext context)
        {
            // Frozen deployment processes are not validated during import.
            if (destination.IsFrozen)
            {
                Log.VerboseFormat("Skipping validation of frozen deployment process {0} during import.", destination.Id);
                return;
            }

            base.ValidateDestinationDocument(destination, source, context);
        }

        /// <summary>
        /// The owner is taken from OwnerId, then from the JSON ProjectId field, and an exception is
        /// thrown if both are null. Only after that is it passed to Remap, so the identity map
        /// never sees a null owner.
        /// </summary>
        protected override DeploymentProcess Convert(ImportedDocument source, ImportContext context,
            string destinationId, DeploymentProcess existing)
        {
            var deploymentProcess = base.Convert(source, context, destinationId, existing);
            if (deploymentProcess.OwnerId == null)
            {
                deploymentProcess.OwnerId = source.Json.Value<string>("ProjectId");
            }
            if (deploymentProcess.OwnerId == null)
            {
                throw new Exception("No owner for " + source.SourceId);
            }
            deploymentProcess.OwnerId = context.IdentityMap.Remap(source.SourceSpaceId, deploymentProcess.OwnerId);

            // If this is a snapshot, it is allowed to contain the FTP step. So take that into account when converting the action.
            var isSnapshot = source.SourceId.Contains("-snapshot-");

            // Get the feedProject for this space
            var feedProject = context.Transaction.Query<Feed>()
                      .Where("(([FeedType]=@feedType OR [Id]='feeds-builtin-releases') AND [SpaceId]=@spaceId) OR ([Id]='feeds-builtin-releases' AND [SpaceId] IS NULL)")
                      .Parameter("feedType", FeedType.OctopusProject)
                      .Parameter("spaceId", deploymentProcess.SpaceId)
                      .First() as OctopusProjectFeed;
            // feedProject is null when the matched feed row is not an OctopusProjectFeed, because
            // of the `as` cast. The query matches a project-type feed or the
            // 'feeds-builtin-releases' id in the process's space, or that id with no space.
            foreach (var step in deploymentProcess.Steps)
            {
                foreach (var action in step.Actions)
                {
                    // Renaming first means every later call in this loop finds package id, version
                    // and feed under the new keys only. When both old and new keys exist, the new
                    // value is kept and the old one dropped.
                    RenameProperty(action.Properties, SpecialVariables.Action.Package.NuGetPackageId, SpecialVariables.Action.Package.PackageId);
                    RenameProperty(action.Properties, SpecialVariables.Action.Package.NuGetPackageVersion, SpecialVariables.Action.Package.PackageVersion);
                    RenameProperty(action.Properties, SpecialVariables.Action.Package.NuGetFeedId, SpecialVariables.Action.Package.FeedId);

                    // The check sits inside the loop, so a process with no steps or no actions
                    // converts without error even when no project feed was found.
                    if (feedProject == null)
                    {
                        throw new InvalidDataException($"Expected to find the builtin feed for Space ID: {deploymentProcess.SpaceId}.");
                    }
                    ConvertPackageReferences(feedProject, action);
                    ConvertIisBindingsToJsonFormat(action);
                    ConvertLegacyActionsFrom_2_6(action, step, isSnapshot, context);
                    // Remapping runs after the polyfill and the legacy conversion, so it works on
                    // the converted package list and properties. Script loading runs last and
                    // replaces only script properties.
                    ReplaceActionReferences(source.SourceSpaceId, action, context);
                    ImportScriptsFromExtractedScriptFiles(action, source, context);
                }
            }
            
            return deploymentProcess;
        }

        /// <summary>
        /// A deprecated Azure action is renamed to the cloud service type and loses target roles on
        /// both the step and the action. A non-snapshot FTP action only records an error. Because
        /// the rename happens first, a just-converted Azure action no longer matches the second
        /// exclusion below and can lose empty package id and feed id properties.
        /// </summary>
        void ConvertLegacyActionsFrom_2_6(DeploymentAction action, DeploymentStep step, bool isSnapshot, ImportContext context)
        {
            if (action.ActionType == SpecialVariables.Action.Azure.ActionTypeNameForDeprecatedAzureStep)
            {
                action.ActionType = SpecialVariables.Action.Azure.CloudServiceActionTypeName;
                RemovePropertyValue(step.Properties,
                    SpecialVariables.Action.TargetRoles); // Target roles have been removed in favour of machine roles
                RemovePropertyValue(action.Properties,
                    SpecialVariables.Action.TargetRoles); // Target roles have been removed in favour of machine roles
            }
            else if (action.ActionType == SpecialVariables.Action.Ftp.ActionTypeName && !isSnapshot)
            {
                Log.ErrorFormat("  {0}", FtpErrorMessage);
                context.Result.AddError(FtpErrorMessage);
                context.Result.Increment(ReplaceStatus.Error, FtpErrorMessage);
            }

            if (action.ActionType != SpecialVariables.Action.Package.ActionTypeName &&
                action.ActionType != SpecialVariables.Action.Azure.ActionTypeNameForDeprecatedAzureStep)
            {
                RemovePropertyValueIfEmpty(action.Properties, SpecialVariables.Action.Package.PackageId);
                RemovePropertyValueIfEmpty(action.Properties, SpecialVariables.Action.Package.FeedId);
            }
        }

        /// <summary>
        /// Bindings that are absent, blank or already JSON are left alone. Any other value is split
        /// into entries by the upgrade script's splitter and written back as a JSON array,
        /// replacing the old property.
        /// </summary>
        private void ConvertIisBindingsToJsonFormat(DeploymentAction action)
        {
            if (!action.Properties.TryGetValue(SpecialVariables.Action.Iis.WebSite.Bindings, out var bindings))
            {
                return;
            }

            var bindingsValue = bindings.Value;
            if (string.IsNullOrWhiteSpace(bindingsValue) ||
                Script0093MigrateIisBindingsToJson.IsJsonFormat(bindingsValue))
            {
                return;
            }

            Log.Verbose($"Converting IIS bindings into JSON format for action {action.Name}");

            var bindingEntries = Script0093MigrateIisBindingsToJson.SplitFunctionLikeInCalamari(bindingsValue);
            action.Properties[SpecialVariables.Action.Iis.WebSite.Bindings] =
                new PropertyValue(JsonConvert.SerializeObject(bindingEntries));
        }

        /// <summary>
        /// Delegates to the backwards-compatibility polyfill, giving it the project feed found once
        /// per process in Convert.
        /// </summary>
        private void ConvertPackageReferences(OctopusProjectFeed projectFeed, DeploymentAction action)
        {
            DeploymentActionPackageBackwardsCompatibility.PolyfillPackages(projectFeed, action);
        }

        /// <summary>
        /// Environment, excluded environment, channel and tenant tag collections are remapped in
        /// place, while the worker pool id is assigned back. The listed comma-separated properties
        /// are then remapped part by part. Package feed ids are remapped unless they are empty or
        /// contain "#{", which leaves variable expressions as written.
        /// </summary>
        static void ReplaceActionReferences(string spaceId, DeploymentAction action, ImportContext context)
        {
            context.IdentityMap.RemapOptional(spaceId, action.Environments);
            context.IdentityMap.RemapOptional(spaceId, action.ExcludedEnvironments);
            context.IdentityMap.RemapOptional(spaceId, action.Channels);
            context.IdentityMap.RemapOptional(spaceId, action.TenantTags);
            action.WorkerPoolId = context.IdentityMap.RemapOptional(spaceId, action.WorkerPoolId);

            RemapReferencesInsideProperties(spaceId, action, SpecialVariables.Action.Package.FeedId, context);
            RemapReferencesInsideProperties(spaceId, action, SpecialVariables.Action.Template.Id, context);
            RemapReferencesInsideProperties(spaceId, action, SpecialVariables.Action.Manual.ResponsibleTeamIds, context);
            RemapReferencesInsideProperties(spaceId, action, SpecialVariables.Action.DeployRelease.ProjectId, context);

            foreach (var package in action.Packages)
            {
                if (!string.IsNullOrEmpty(package.FeedId) && !package.FeedId.Contains("#{"))
                {
                    package.FeedId = context.IdentityMap.RemapOrCurrent(spaceId, package.FeedId);
                }
            }

            // Only deploy-release actions have their primary package's PackageId passed through
            // the identity map; package ids of other actions are left as they are.
            if (action.IsDeployReleaseAction())
            {
                var package = action.Packages.PrimaryPackage;
                package.PackageId = context.IdentityMap.RemapOrCurrent(spaceId, package.PackageId);
            }
        }

        /// <summary>
        /// A missing key leaves the action untouched, and a null value is treated as empty. The
        /// value is split on commas with empty entries dropped, each part is remapped unless it
        /// contains "#{", and the parts are rejoined with the sensitivity flag kept. For example
        /// "Teams-1,,#{Team}" becomes the mapped Teams-1 id, then ",#{Team}", so the doubled comma
        /// collapses. Parts are not trimmed, so " Teams-2" is looked up with its leading space.
        /// </summary>
        private static void RemapReferencesInsideProperties(string spaceId, DeploymentAction action, string key, ImportContext context)
        {
            if (!action.Properties.TryGetValue(key, out var property))
            {
                return;
            }

            var parts = (property.Value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Contains("#{")
                    ? part
                    : context.IdentityMap.RemapOrCurrent(spaceId, part));
            action.Properties[key] = new PropertyValue(string.Join(",", parts), property.IsSensitive);
        }

        /// <summary>
        /// Nothing happens when the source document has no file path. Each non-blank script body or
        /// custom-script property value is treated as a file name relative to the source file's
        /// directory, so ScriptBody "deploy.ps1" for a source at /export/dp.json points to
        /// /export/deploy.ps1. If that file exists, its text replaces the value. Otherwise, as with
        /// inline script text, the value is kept.
        /// </summary>
        private void ImportScriptsFromExtractedScriptFiles(DeploymentAction action, ImportedDocument source, ImportContext context)
        {
            if (string.IsNullOrWhiteSpace(source.SourceFilePath)) return;

            var scriptProperties = action.Properties.Where(p => 
                (p.Key == SpecialVariables.Action.Script.ScriptBody || p.Key.StartsWith(SpecialVariables.Action.CustomScripts.Prefix))
                && p.Value.HasValue && !string.IsNullOrWhiteSpace(p.Value.Value));

            foreach (var scriptProperty in scriptProperties)
            {
                var scriptName = scriptProperty.Value.Value;
                var scriptFilePath = Path.Combine(Path.GetDirectoryName(source.SourceFilePath), scriptName);

                if (fileSystem.FileExists(scriptFilePath))
                {
                    var script = new PropertyValue(fileSystem.ReadAllText(scriptFilePath));
                    action.Properties[scriptProperty.Key] = script;
                }
            }
        }

        /// <summary>
        /// Moves a property to its new name unless that name is already set, and removes the old one.
        /// </summary>
        static void RenameProperty(PropertiesDictionary properties, string oldPropertyName, string newPropertyName)
        {
            if (!properties.ContainsKey(oldPropertyName))
                return;

            if (!properties.ContainsKey(newPropertyName))
                properties[newPropertyName] = properties[oldPropertyName].Clone();

            properties.Remove(oldPropertyName);
        }

        /// <summary>
        /// Removes the key only when it is present and its value is null, empty or whitespace. For
        /// example " " is removed but "Pkg" stays.
        /// </summary>
        static void RemovePropertyValueIfEmpty(PropertiesDictionary properties, string key)
        {
            if (properties.TryGetValue(key, out var value) && string.IsNullOrWhiteSpace(value.Value))
            {
                RemovePropertyValue(properties, key);
            }
        }

        /// <summary>
        /// A missing key is a no-op rather than an error.
        /// </summary>
        static void RemovePropertyValue(PropertiesDictionary properties, string key)
        {
            if (properties.TryGetValue(key, out _))
            {
                properties.Remove(key);
            }
        }
    }
#pragma warning restore 0618
}
