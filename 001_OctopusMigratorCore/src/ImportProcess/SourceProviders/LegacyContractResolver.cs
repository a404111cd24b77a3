/*
 * Json.NET contract resolver that adds an EncryptedValueConverter, built with the given master
 * key, to every member marked with EncryptedAttribute, including markings inherited from base
 * members. All other members keep Json.NET's default handling.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Octopus.Shared.Model;

namespace Octopus.Migrator.Core.ImportProcess.SourceProviders
{
    public class LegacyContractResolver : DefaultContractResolver
    {
        readonly IMasterKeyEncryption masterKey;

        public LegacyContractResolver(IMasterKeyEncryption masterKey)
        {
            this.masterKey = masterKey;
        }

        /// <summary>
        /// Called by Json.NET once for each member it builds a contract for.
        /// </summary>
        protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);

            // Re-encrypt encrypted values
            if (member.GetCustomAttributes(typeof(EncryptedAttribute), true).Any())
                property.Converter = new EncryptedValueConverter(masterKey);

            return property;
        }
    }
}
