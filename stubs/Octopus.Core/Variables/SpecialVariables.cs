// Stand-in of the server core: the names of the step and action properties part 001 reads and rewrites.
namespace Octopus.Core.Variables
{
    public static class SpecialVariables
    {
        public static class Action
        {
            public const string TargetRoles = "Octopus.Action.TargetRoles";

            public static class Script
            {
                public const string Syntax = "Octopus.Action.Script.Syntax";
                public const string ScriptBody = "Octopus.Action.Script.ScriptBody";
            }

            public static class CustomScripts
            {
                public const string Prefix = "Octopus.Action.CustomScripts.";
            }

            public static class Template
            {
                public const string Id = "Octopus.Action.Template.Id";
            }

            public static class Package
            {
                public const string ActionTypeName = "Octopus.TentaclePackage";
                public const string FeedId = "Octopus.Action.Package.FeedId";
                public const string PackageId = "Octopus.Action.Package.PackageId";
                public const string PackageVersion = "Octopus.Action.Package.PackageVersion";
                public const string NuGetFeedId = "Octopus.Action.Package.NuGetFeedId";
                public const string NuGetPackageId = "Octopus.Action.Package.NuGetPackageId";
                public const string NuGetPackageVersion = "Octopus.Action.Package.NuGetPackageVersion";
            }

            public static class Azure
            {
                public const string SubscriptionId = "Octopus.Action.Azure.SubscriptionId";
                public const string ActionTypeNameForDeprecatedAzureStep = "Octopus.Azure";
                public const string CloudServiceActionTypeName = "Octopus.AzureCloudService";
            }

            public static class Manual
            {
                public const string ResponsibleTeamIds = "Octopus.Action.Manual.ResponsibleTeamIds";
            }

            public static class Ftp
            {
                public const string ActionTypeName = "Octopus.Ftp";
            }

            public static class Iis
            {
                public static class WebSite
                {
                    public const string Bindings = "Octopus.Action.IISWebSite.Bindings";
                }
            }

            public static class DeployRelease
            {
                public const string ProjectId = "Octopus.Action.DeployRelease.ProjectId";
            }
        }
    }
}
