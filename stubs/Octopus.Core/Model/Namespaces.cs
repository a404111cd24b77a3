// Stand-in of the server core: model namespaces part 001 imports that hold nothing it calls; each needs a type to exist.
namespace Octopus.Core.Model.Certificates
{
    internal static class NamespaceMarker
    {
    }
}

namespace Octopus.Core.Model.IisWebSites
{
    internal static class NamespaceMarker
    {
    }
}
