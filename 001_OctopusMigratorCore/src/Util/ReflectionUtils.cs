using System;
using Octopus.Diagnostics;

namespace Octopus.Migrator.Core.Util
{
    internal static class ReflectionUtils
    {
        /// <summary>
        /// For example, "List`1[[System.Int32, mscorlib]], mscorlib" splits at the comma after
        /// "]]", giving type "List`1[[System.Int32, mscorlib]]" and assembly "mscorlib". Both parts
        /// are trimmed. Without a top-level comma the whole string is the type name, untrimmed, and
        /// the assembly is null.
        /// </summary>
        public static void SplitFullyQualifiedTypeName(string fullyQualifiedTypeName, out string typeName, out string assemblyName)
        {
            // Notes:
            // We're looking for the first comma character at the top-level that can signify the start of assembly. This isn't the same
            // as just looking at the first comma, since we can have one or more generic type parameters (also fully qualified and
            // comma delimited) inside.

            var assemblyDelimiterIndex = GetAssemblyDelimiterIndex(fullyQualifiedTypeName);

            if (assemblyDelimiterIndex.HasValue)
            {
                typeName = fullyQualifiedTypeName.Substring(0, assemblyDelimiterIndex.Value).Trim();
                assemblyName = fullyQualifiedTypeName.Substring(assemblyDelimiterIndex.Value + 1, fullyQualifiedTypeName.Length - assemblyDelimiterIndex.Value - 1).Trim();
            }
            else
            {
                typeName = fullyQualifiedTypeName;
                assemblyName = null;
            }
        }

        /// <summary>
        /// Tracks bracket depth and returns the first comma at depth zero, or null if none is
        /// found.
        /// </summary>
        static int? GetAssemblyDelimiterIndex(string fullyQualifiedTypeName)
        {
            int scope = 0;
            for (int i = 0; i < fullyQualifiedTypeName.Length; i++)
            {
                switch (fullyQualifiedTypeName[i])
                {
                    case '[':
                        scope++;
                        break;

                    case ']':
                        scope--;
                        break;

                    case ',':
                        if (scope == 0)
                            return i;
                        break;
                }
            }

            return null;
        }
    }
}
