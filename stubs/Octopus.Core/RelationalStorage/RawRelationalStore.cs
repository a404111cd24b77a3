// Stand-in of the server core: the server's document store, opened on a SQLite file with every document map.
using System.Linq;
using System.Reflection;
using Nevermore;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Octopus.Core.Model;
using Octopus.Core.Security.MasterKey;
using Octopus.Shared.Model;

namespace Octopus.Core.RelationalStorage
{
    public interface IRawRelationalStore
    {
        IRelationalTransaction BeginTransaction(RetriableOperation retriableOperation = RetriableOperation.None);
    }

    /// <summary>
    /// Documents are stored as JSON with "$type" where the stored type differs from the table's
    /// (so a feed comes back as the kind of feed it was), members with private setters included,
    /// and sensitive values encrypted with the server's master key. Strings are read as written,
    /// never parsed as dates unless a member is typed as one.
    /// </summary>
    public class RawRelationalStore : IRawRelationalStore
    {
        readonly RelationalStore store;

        public RawRelationalStore(string filePath, IMasterKeyEncryption masterKey)
        {
            store = new RelationalStore(filePath, DocumentMaps.All(), new JsonSerializerSettings
            {
                ContractResolver = new StoreContractResolver(masterKey),
                Converters =
                {
                    new MachineStatusConverter(),
                    new StringEnumConverter(),
                    new PropertyValueConverter(masterKey),
                    new VariableConverter(masterKey),
                },
                DateParseHandling = DateParseHandling.None,
                TypeNameHandling = TypeNameHandling.Auto,
                TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple
            });
        }

        public IRelationalTransaction BeginTransaction(RetriableOperation retriableOperation = RetriableOperation.None)
        {
            return store.BeginTransaction(retriableOperation);
        }

        class StoreContractResolver : DefaultContractResolver
        {
            readonly IMasterKeyEncryption masterKey;

            public StoreContractResolver(IMasterKeyEncryption masterKey)
            {
                this.masterKey = masterKey;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                if (!property.Writable && member is PropertyInfo propertyInfo)
                    property.Writable = propertyInfo.GetSetMethod(true) != null;
                if (member.GetCustomAttributes(typeof(EncryptedAttribute), true).Any())
                    property.Converter = new EncryptedValueConverter(masterKey);
                return property;
            }
        }
    }
}
