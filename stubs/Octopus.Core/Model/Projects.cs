// Stand-in of the server core: projects, channels, deployment processes, releases, deployments and step templates.
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore.Contracts;
using Nevermore.Mapping;
using Newtonsoft.Json;
using Octopus.Core.Model.Attachments;
using Octopus.Core.Model.Feed;
using Octopus.Core.Variables;

namespace Octopus.Core.Model.Projects
{
    public class Project : IDocument, INamed, IHaveSpace, IHaveAttachments
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SpaceId { get; set; }
        public string ProjectGroupId { get; set; }
        public string LifecycleId { get; set; }
        public string VariableSetId { get; set; }
        public string DeploymentProcessId { get; set; }
        public ReferenceCollection IncludedLibraryVariableSetIds { get; } = new ReferenceCollection();
        public bool AutoCreateRelease { get; set; }
        public ReleaseCreationStrategy ReleaseCreationStrategy { get; set; } = new ReleaseCreationStrategy();
        public VersioningStrategy VersioningStrategy { get; set; } = new VersioningStrategy();
        public string LogoAttachmentKey { get; set; }
        public string LogoAttachmentMimeType { get; set; }

        [JsonIgnore]
        public IEnumerable<AttachmentReference> AttachmentReferences => Logo.References(LogoAttachmentKey);
    }

    public class ReleaseCreationStrategy
    {
        public string ChannelId { get; set; }
        public DeploymentActionPackage ReleaseCreationPackage { get; set; }
    }

    public class VersioningStrategy
    {
        public DeploymentActionPackage DonorPackage { get; set; }
    }

    /// <summary>A package of a step's action: the action's id and the package reference's name ("" for the primary package).</summary>
    public class DeploymentActionPackage
    {
        public DeploymentActionPackage(string deploymentActionId, string packageReferenceName)
        {
            DeploymentActionId = deploymentActionId;
            PackageReferenceName = packageReferenceName;
        }

        public string DeploymentActionId { get; }
        public string PackageReferenceName { get; }
    }

    public class ProjectGroup : IDocument, INamed, IHaveSpace
    {
        public ProjectGroup(string spaceId, string name)
        {
            SpaceId = spaceId;
            Name = name;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string SpaceId { get; set; }
        public string Description { get; set; }
    }

    public class Channel : IDocument, INamed, IHaveSpace
    {
        public const string DefaultChannelName = "Default";

        public string Id { get; set; }
        public string Name { get; set; }
        public string SpaceId { get; set; }
        public string ProjectId { get; set; }
        public string LifecycleId { get; set; }
        public bool IsDefault { get; set; }
        public ReferenceCollection TenantTags { get; } = new ReferenceCollection();

        /// <summary>The default channel a project gets when it has none: no lifecycle of its own, so the project's applies.</summary>
        public static Channel DefaultChannel(string spaceId, string projectId)
        {
            return new Channel { SpaceId = spaceId, ProjectId = projectId, Name = DefaultChannelName, IsDefault = true };
        }
    }

    public class DeploymentProcess : IId, IHaveSpace
    {
        public string Id { get; set; }
        public string SpaceId { get; set; }
        public string OwnerId { get; set; }
        public bool IsFrozen { get; set; }
        public int Version { get; set; }
        public List<DeploymentStep> Steps { get; set; } = new List<DeploymentStep>();
    }

    public class DeploymentStep
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public PropertiesDictionary Properties { get; set; } = new PropertiesDictionary();
        public List<DeploymentAction> Actions { get; set; } = new List<DeploymentAction>();
    }

    public class DeploymentAction
    {
        public const string DeployReleaseActionType = "Octopus.DeployRelease";

        public string Id { get; set; }
        public string Name { get; set; }
        public string ActionType { get; set; }
        public string WorkerPoolId { get; set; }
        public PropertiesDictionary Properties { get; set; } = new PropertiesDictionary();
        public PackageReferenceCollection Packages { get; set; } = new PackageReferenceCollection();
        public ReferenceCollection Environments { get; } = new ReferenceCollection();
        public ReferenceCollection ExcludedEnvironments { get; } = new ReferenceCollection();
        public ReferenceCollection Channels { get; } = new ReferenceCollection();
        public ReferenceCollection TenantTags { get; } = new ReferenceCollection();

        public bool IsDeployReleaseAction()
        {
            return ActionType == DeployReleaseActionType;
        }
    }

    public class PackageReference
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string PackageId { get; set; }
        public string FeedId { get; set; }
    }

    public class PackageReferenceCollection : List<PackageReference>
    {
        /// <summary>The package with no name, or null.</summary>
        public PackageReference PrimaryPackage => this.FirstOrDefault(p => string.IsNullOrEmpty(p.Name));
    }

    /// <summary>
    /// Steps and step templates written before actions had package references name their package in
    /// properties; these give such an action its primary package.
    /// </summary>
    public static class DeploymentActionPackageBackwardsCompatibility
    {
        /// <summary>The name of the primary package made from the legacy properties.</summary>
        public const string MigratedPrimaryPackageKnownId = "";

        public static void PolyfillPackages(OctopusProjectFeed octopusProjectFeed, ActionTemplate actionTemplate)
        {
            PolyfillPackages(octopusProjectFeed, actionTemplate.Properties, actionTemplate.Packages, actionTemplate.ActionType == DeploymentAction.DeployReleaseActionType);
        }

        public static void PolyfillPackages(OctopusProjectFeed octopusProjectFeed, DeploymentAction action)
        {
            PolyfillPackages(octopusProjectFeed, action.Properties, action.Packages, action.IsDeployReleaseAction());
        }

        /// <summary>
        /// A release-deploying action gets the project it deploys as its package, from the project feed;
        /// any other action the package its legacy properties name, from the feed they name.
        /// </summary>
        static void PolyfillPackages(OctopusProjectFeed octopusProjectFeed, PropertiesDictionary properties, PackageReferenceCollection packages, bool deploysRelease)
        {
            if (packages.PrimaryPackage != null)
                return;

            if (deploysRelease)
            {
                if (properties.TryGetValue(SpecialVariables.Action.DeployRelease.ProjectId, out var projectId) && !string.IsNullOrWhiteSpace(projectId.Value))
                {
                    packages.Add(new PackageReference { Id = Guid.NewGuid().ToString(), Name = MigratedPrimaryPackageKnownId, PackageId = projectId.Value, FeedId = octopusProjectFeed.Id });
                }
                return;
            }

            if (properties.TryGetValue(SpecialVariables.Action.Package.PackageId, out var packageId) && !string.IsNullOrWhiteSpace(packageId.Value))
            {
                properties.TryGetValue(SpecialVariables.Action.Package.FeedId, out var feedId);
                packages.Add(new PackageReference { Id = Guid.NewGuid().ToString(), Name = MigratedPrimaryPackageKnownId, PackageId = packageId.Value, FeedId = feedId?.Value });
            }
        }
    }

    public class Release : IId, IHaveSpace
    {
        public string Id { get; set; }
        public string SpaceId { get; set; }
        public string ProjectId { get; set; }
        public string ChannelId { get; set; }
        public string Version { get; set; }
        public DateTimeOffset Assembled { get; set; }
        public string ProjectDeploymentProcessSnapshotId { get; set; }
        public string ProjectVariableSetSnapshotId { get; set; }
        public List<LibraryVariableSetSnapshot> LibraryVariableSetSnapshots { get; set; } = new List<LibraryVariableSetSnapshot>();
        public List<PackageStepVersion> SelectedPackages { get; set; } = new List<PackageStepVersion>();
    }

    public class LibraryVariableSetSnapshot
    {
        public LibraryVariableSetSnapshot(string libraryVariableSetId, string variableSetSnapshotId)
        {
            LibraryVariableSetId = libraryVariableSetId;
            VariableSetSnapshotId = variableSetSnapshotId;
        }

        public string LibraryVariableSetId { get; }
        public string VariableSetSnapshotId { get; }
    }

    public class PackageStepVersion
    {
        public PackageStepVersion(string actionName, string packageReferenceName, string version)
        {
            ActionName = actionName;
            PackageReferenceName = packageReferenceName;
            Version = version;
        }

        public string ActionName { get; }
        public string PackageReferenceName { get; }
        public string Version { get; }
    }

    public class Deployment : IId, IHaveSpace
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SpaceId { get; set; }
        public string ProjectId { get; set; }
        public string ReleaseId { get; set; }
        public string ChannelId { get; set; }
        public string EnvironmentId { get; set; }
        public string TenantId { get; set; }
        public string TaskId { get; set; }
        public string DeploymentProcessId { get; set; }
        public string ManifestVariableSetId { get; set; }
        public DateTimeOffset Created { get; set; }
    }

    public class ActionTemplate : IDocument, INamed, IHaveSpace, IHaveAttachments
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SpaceId { get; set; }
        public int Version { get; set; }
        public string ActionType { get; set; }
        public string CommunityActionTemplateId { get; set; }
        public List<ActionTemplateParameter> Parameters { get; set; } = new List<ActionTemplateParameter>();
        public PropertiesDictionary Properties { get; set; } = new PropertiesDictionary();
        public PackageReferenceCollection Packages { get; set; } = new PackageReferenceCollection();
        public string LogoAttachmentKey { get; set; }
        public string LogoAttachmentMimeType { get; set; }

        [JsonIgnore]
        public IEnumerable<AttachmentReference> AttachmentReferences => Logo.References(LogoAttachmentKey);
    }

    public class ActionTemplateParameter
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>A kept earlier version of a step template; LatestActionTemplateId is the template itself.</summary>
    public class ActionTemplateVersion : ActionTemplate
    {
        public string LatestActionTemplateId { get; set; }
    }

    public class CommunityActionTemplate : IDocument, INamed, IHaveAttachments
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string LogoAttachmentKey { get; set; }
        public string LogoAttachmentMimeType { get; set; }

        [JsonIgnore]
        public IEnumerable<AttachmentReference> AttachmentReferences => Logo.References(LogoAttachmentKey);
    }

    public class ProjectMap : DocumentMap<Project>
    {
        public ProjectMap()
        {
            Column(x => x.Name);
            Column(x => x.SpaceId);
            Column(x => x.ProjectGroupId);
            Column(x => x.LifecycleId);
        }
    }

    public class ProjectGroupMap : DocumentMap<ProjectGroup>
    {
        public ProjectGroupMap()
        {
            Column(x => x.Name);
        }
    }

    public class ChannelMap : DocumentMap<Channel>
    {
        public ChannelMap()
        {
            Column(x => x.ProjectId);
            Column(x => x.LifecycleId);
        }
    }

    public class DeploymentProcessMap : DocumentMap<DeploymentProcess>
    {
        public DeploymentProcessMap()
        {
            IdPrefix = "deploymentprocess";
        }
    }

    public class ReleaseMap : DocumentMap<Release>
    {
        public ReleaseMap()
        {
            Column(x => x.ProjectId);
            Column(x => x.Version);
            Column(x => x.Assembled);
        }
    }

    public class DeploymentMap : DocumentMap<Deployment>
    {
        public DeploymentMap()
        {
            Column(x => x.ReleaseId);
        }
    }

    public class ActionTemplateMap : DocumentMap<ActionTemplate>
    {
    }

    public class ActionTemplateVersionMap : DocumentMap<ActionTemplateVersion>
    {
        public ActionTemplateVersionMap()
        {
            Column(x => x.LatestActionTemplateId);
        }
    }

    public class CommunityActionTemplateMap : DocumentMap<CommunityActionTemplate>
    {
    }
}
