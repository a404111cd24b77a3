/*
 * Lets Json.NET map a type name recorded in serialized data to a different, registered type, and
 * falls back to the default binding for anything unregistered. Registrations are keyed by the
 * assembly and type names joined with a tilde.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Serialization;

namespace Octopus.Migrator.Core
{
    public class TypeConversionBinder : DefaultSerializationBinder
    {
        private readonly Dictionary<string, System.Type> registeredConversion = new Dictionary<string, System.Type>();
        internal static readonly TypeConversionBinder Instance = new TypeConversionBinder();

        public override System.Type BindToType(string assemblyName, string typeName)
        {
            if (!registeredConversion.ContainsKey(UniqueName(assemblyName, typeName)))
                return base.BindToType(assemblyName, typeName);
            return registeredConversion[UniqueName(assemblyName, typeName)];
        }

        public void RegisterTypeConversion(string originalAssemblyName, string originalTypeName, System.Type newType)
        {
            // Dictionary.Add throws if the same assembly and type pair is registered twice.
            registeredConversion.Add(UniqueName(originalAssemblyName, originalTypeName), newType);
        }

        private static string UniqueName(string assemblyName, string typeName)
        {
            return $"{assemblyName}~{typeName}";
        }
    }
}
