/*
 * Builds the two Json.NET settings used to read and write migration data, one for exported files
 * and one for legacy backups. Both share the same converter set, each given the master key
 * encryption, but only the export settings carry type names and fixed date rules.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Octopus.Migrator.Core.ExportProcess;
using Octopus.Migrator.Core.ImportProcess.SourceProviders;


namespace Octopus.Migrator.Core
{
    public class JsonSettings
    {
        /// <summary>
        /// Type names are written only where the runtime type differs from the declared one and are
        /// resolved through the shared TypeConversionBinder, so registered type conversions apply
        /// on read; dates are written in ISO form keeping their kind and read back as
        /// DateTimeOffset.
        /// </summary>
        public static JsonSerializerSettings ForExportedFiles(IMasterKeyEncryption encryption)
        {
            return new JsonSerializerSettings
            {
                ContractResolver = new ExporterJsonContractResolver(encryption),
                Formatting = Formatting.Indented,
                Converters =
                {
                    new VersionConverter(),
                    new MachineStatusConverter(),
                    new StringEnumConverter(),
                    new PropertyValueConverter(encryption),
                    new VariableConverter(encryption),
                },
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
                DateParseHandling = DateParseHandling.DateTimeOffset,
                TypeNameHandling = TypeNameHandling.Auto,
                TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple, // "Simple" means no assembly culture, version or public key are used.
                SerializationBinder = TypeConversionBinder.Instance
            };
        }

        /// <summary>
        /// Uses Json.NET defaults for type names and dates, so no $type data is written or
        /// honoured.
        /// </summary>
        public static JsonSerializerSettings ForLegacyBackups(IMasterKeyEncryption encryption)
        {
            return new JsonSerializerSettings
            {
                ContractResolver = new LegacyContractResolver(encryption),
                Converters =
                {
                    new VersionConverter(),
                    new MachineStatusConverter(),
                    new StringEnumConverter(),
                    new PropertyValueConverter(encryption),
                    new VariableConverter(encryption),
                },
            };
        }
    }
}
