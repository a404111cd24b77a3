// Stand-in of the server core: a package version chosen for a step of a release, as older releases store it.
namespace Octopus.Core.Resources
{
    public class SelectedPackage
    {
        public string ActionName { get; set; }
        public string PackageReferenceName { get; set; }
        public string Version { get; set; }
    }
}
