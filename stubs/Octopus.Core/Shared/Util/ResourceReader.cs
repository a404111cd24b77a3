// Stand-in of the server core: reads a text resource embedded in an assembly.
using System;
using System.IO;
using System.Linq;

namespace Octopus.Shared.Util
{
    public static class ResourceReader
    {
        /// <summary>
        /// Reads the resource of T's assembly whose name ends with the suffix, for example
        /// ".Scripts.HealthCheckScript.ps1"; throws FileNotFoundException when there is none.
        /// </summary>
        public static string Read<T>(string resourceSuffix)
        {
            var assembly = typeof(T).Assembly;
            var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(resourceSuffix, StringComparison.Ordinal));
            if (name == null)
                throw new FileNotFoundException("No resource ending with '" + resourceSuffix + "' is embedded in " + assembly.GetName().Name);

            using (var stream = assembly.GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}
