/*
 * Imports releases, matching them by assembly time and version instead of by id. Filter drops
 * releases older than the context's cutoff. GetExistingDestinationDocument finds the destination
 * release by the base key match or, failing that, by project and version, and records the chosen
 * id in the identity. Convert remaps the project, channel, snapshot and library variable set
 * references, rebuilds the selected packages from the raw JSON and fills in a missing channel. It
 * returns null when the project or channel still cannot be resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class ReleaseImporter : ConventionBasedImporter<Release>
    {
        public ReleaseImporter(IDocumentValidator<Release> validator) : base(validator)
        {
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            var doc = source.As<Release>();
            // The key joins the assembled time in UTC ticks and the version with an underscore:
            // ticks 636000000000000000 and version 1.2.3 give 636000000000000000_1.2.3. The owner
            // stays the source project id.
            var key = MakeKey(doc.Assembled.UtcTicks, doc.Version);

            return new KeyAndOwner
                   {
                       Key = new IdentityKey(source.SourceSpaceId, key),
                       OwnerId = doc.ProjectId
                   };

        }

        public override string GetKeyForDestination(IRelationalTransaction transaction, Release destination)
        {
            // Built the same way as the source key, so a source release and a destination release
            // pair up when both time and version agree.
            return MakeKey(destination.Assembled.UtcTicks, destination.Version);
        }

        protected static string MakeKey(params object[] objects)
        {
            return string.Join("_", objects);
        }

        public override bool Filter(ImportedDocument source, ImportContext context)
        {
            var src = source.As<Release>();
            // The comparison is strict, so a release assembled exactly at Oldest is still
            // imported. Skipped releases are counted under SkippedTooOld.
            if (context.Oldest > src.Assembled)
            {
                context.Result.Increment(ReplaceStatus.SkippedTooOld, "Release");
                return false;
            }
            return true;
        }

        protected override Release GetExistingDestinationDocument(ImportedDocument source, ImportContext context, Identity identity)
        {
            var existing = base.GetExistingDestinationDocument(source, context, identity);

            var release = source.As<Release>();
            // RemapOptional gives null for a project with no destination mapping, which turns off
            // the fallback below.
            var projectId = context.IdentityMap.RemapOptional(source.SourceSpaceId, release.ProjectId);

            if (existing == null && projectId != null)
            {
                // Falls back to matching on project and version, taking the newest; First gives
                // null if nothing matches.
                existing = context.Transaction.Query<Release>()
                                              .Where("[ProjectId] = @projectId AND [Version] = @version")
                                              .Parameter("projectId", projectId)
                                              .Parameter("version", release.Version)
                                              .OrderByDescending("Assembled")
                                              .First();

                // The release found is the one to update, and the one references to this release
                // now name.
                if (existing != null)
                    identity.DestinationId = existing.Id;
            }

            return existing;
        }

        protected override Release Convert(ImportedDocument source, ImportContext context, string destinationId, Release existing)
        {
            var doc = base.Convert(source, context, destinationId, existing);

            //Map Ids
            doc.ProjectId = RemapOrLogWarning(context, doc.ProjectId, source.SourceId, source.SourceSpaceId);
            // Remapped before AssignMissingChannel, so a channel is assigned only when the
            // release's channel is empty after mapping.
            doc.ChannelId = RemapOrLogWarning(context, doc.ChannelId, source.SourceId, source.SourceSpaceId);
            // Runs after conversion so that the package list from the raw JSON replaces whatever
            // the base conversion produced.
            RemapSelectedPackages(source, doc);

            AssignMissingChannel(doc, context);

            // Each snapshot whose two ids don't both map becomes null and is dropped on the next
            // line. Three snapshots with one unmapped leave two.
            var newSnapshots = doc.LibraryVariableSetSnapshots.Select(x => MapLibraryVariableSetSnapshot(context, x, source)).ToList();

            doc.LibraryVariableSetSnapshots = newSnapshots.Where(x => x != null).ToList();
            doc.ProjectDeploymentProcessSnapshotId = RemapOrLogWarning(context, doc.ProjectDeploymentProcessSnapshotId, source.SourceId, source.SourceSpaceId);
            doc.ProjectVariableSetSnapshotId = RemapOrLogWarning(context, doc.ProjectVariableSetSnapshotId, source.SourceId, source.SourceSpaceId);

            var missingProject = doc.ProjectId == null;
            var missingChannel = doc.ChannelId == null;
            // The channel check comes after AssignMissingChannel, which can still leave the
            // channel empty, for example when several channels exist and none is marked default. A
            // release missing either is logged and null is returned instead of a document.
            if (missingProject || missingChannel)
            {
                var missingText = GetMissingDependeciesDescription(missingProject, missingChannel);
                Log.WarnFormat("  Skipping Release {0} because its dependencies were not satisfied. Missing {1}", source.SourceId, missingText);
                return null;
            }

            // We can't overwrite the Assembled field in the Release inserter, so we have to do it here.
            if (existing != null)
                doc.Assembled = existing.Assembled;

            return doc;
        }

        void RemapSelectedPackages(ImportedDocument source, Release release)
        {
            //In an attempt to weight loss the old Release entity, SelectedPackages was completely removed
            //Now releases will only have ProjectDeploymentProcessId which maps to a snapshotted ReleasedProjectDeploymentProcess
            //As SelectedPackages are part of the saved Release document, we need to extract them from the json and put them back in the new doc model
            var selectedPackages = source.Json.Value<JArray>("SelectedPackages");
            // When the JSON has no SelectedPackages array, the release keeps the packages that
            // conversion gave it.
            if (selectedPackages == null)
                return;
            var packages = selectedPackages.ToObject<List<Octopus.Core.Resources.SelectedPackage>>();
            // Cleared first so the list holds exactly the packages from the JSON, each rebuilt
            // from action name, package reference name and version.
            release.SelectedPackages.Clear(); 
            foreach (var package in packages)
                release.SelectedPackages.Add(new PackageStepVersion(package.ActionName, package.PackageReferenceName, package.Version));
        }

        LibraryVariableSetSnapshot MapLibraryVariableSetSnapshot(ImportContext context,
                                                                 LibraryVariableSetSnapshot libraryVariableSetSnapshot,
                                                                 ImportedDocument source)
        {
            var mappedLibraryVariableSetId = RemapOrLogWarning(context, libraryVariableSetSnapshot.LibraryVariableSetId, source.SourceId, source.SourceSpaceId);
            var mappedVariableSetSnapshotId = RemapOrLogWarning(context, libraryVariableSetSnapshot.VariableSetSnapshotId, source.SourceId, source.SourceSpaceId);

            // A snapshot is kept only when both its library variable set id and its variable set
            // snapshot id map to non-empty ids.
            if (string.IsNullOrEmpty(mappedLibraryVariableSetId) || string.IsNullOrEmpty(mappedVariableSetSnapshotId))
                return null;

            return new LibraryVariableSetSnapshot(mappedLibraryVariableSetId, mappedVariableSetSnapshotId);
        }

        /// <summary>
        /// Names whichever of project and channel is missing, joining both with "and" when both
        /// are.
        /// </summary>
        static string GetMissingDependeciesDescription(bool missingProject, bool missingChannel)
        {
            if(missingProject && missingChannel)
                return "project and channel";

            if (missingProject)
                return "project";

            if (missingChannel)
                return "channel";

            return "snapshots";
        }

        void AssignMissingChannel(Release release, ImportContext context)
        {
            // A release that already has a channel after remapping is left alone.
            if (!string.IsNullOrWhiteSpace(release.ChannelId))
                return;

            // Without a project id no channels can be looked up, so only a warning is logged.
            if (string.IsNullOrEmpty(release.ProjectId))
            {
                Log.WarnFormat("   Could not assign release {0} to a channel because the project id is {1}.", release.Id, release.ProjectId);
                return;
            }

            var channels = context.Transaction.Query<Channel>()
                .Where("[ProjectId] = @projectId")
                .Parameter("projectId", release.ProjectId)
                .ToList();

            // A project with exactly one channel gives the release that channel.
            if (channels.Count == 1)
            {
                var channel = channels.Single();
                release.ChannelId = channel.Id;
                return;
            }

            if (channels.Count > 1)
            {
                // With several channels, the one marked default is used, and if none is marked the
                // channel stays empty. SingleOrDefault throws InvalidOperationException if more
                // than one is marked default.
                var defaultChannel = channels.SingleOrDefault(c => c.IsDefault);
                if (defaultChannel == null)
                    return;

                release.ChannelId = defaultChannel.Id;
                return;
            }

            // A project with no channels gets a new default channel, inserted in the same
            // transaction and assigned to the release.
            var generatedDefaultChannel = Channel.DefaultChannel(release.SpaceId, release.ProjectId);
            context.Transaction.Insert(generatedDefaultChannel);
            release.ChannelId = generatedDefaultChannel.Id;
            return;
        }
    }
}
