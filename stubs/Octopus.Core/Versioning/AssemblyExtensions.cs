// Stand-in of the server core: reads an assembly's informational version.
using System.Reflection;

namespace Octopus.Core.Versioning
{
    public static class AssemblyExtensions
    {
        /// <summary>
        /// The AssemblyInformationalVersion attribute, else the assembly version.
        /// </summary>
        public static string GetInformationalVersion(this Assembly assembly)
        {
            return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                   ?? assembly.GetName().Version?.ToString();
        }
    }
}
