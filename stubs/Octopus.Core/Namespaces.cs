// Stand-in of the server core: namespaces part 001 imports that hold nothing it calls; each needs a type to exist.
namespace Octopus.Core.Configuration
{
    internal static class NamespaceMarker
    {
    }
}

namespace Octopus.Core.Data
{
    internal static class NamespaceMarker
    {
    }
}

namespace Octopus.Core.Packages
{
    internal static class NamespaceMarker
    {
    }
}

namespace Octopus.Core.Persistence.Machines
{
    internal static class NamespaceMarker
    {
    }
}

namespace Octopus.Core.Persistence.NuGet
{
    internal static class NamespaceMarker
    {
    }
}

namespace Octopus.Core.Resources.Machines
{
    internal static class NamespaceMarker
    {
    }
}

namespace Octopus.Core.Resources.Projects
{
    internal static class NamespaceMarker
    {
    }
}

namespace Octopus.Core.Resources.Schema
{
    internal static class NamespaceMarker
    {
    }
}

namespace Octopus.Core.Extensions
{
    internal static class NamespaceMarker
    {
    }
}
