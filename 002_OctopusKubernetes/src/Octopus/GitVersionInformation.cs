/*
 * Holds build version values: a local-build default plus branch and package versions.
 */
namespace Octopus
{
    internal static class GitVersionInformation
    {
        public const string DefaultDevelopmentBuildVersion = "0.0.0-local";
        public static string BranchName = "tags/2019.2.4";
        public static string NuGetVersion = "2019.2.4";
    }
}
