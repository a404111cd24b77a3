/*
 * Adjusts Json.NET's property contracts for export. Members carrying ExportSkippedAttribute are
 * ignored. Members carrying EncryptedAttribute get a converter built on the injected master key. A
 * property that has a non-public setter is made writable so it can still be populated.
 */
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Model;
using Octopus.Core.Security.MasterKey;
using Octopus.Shared.Model;

namespace Octopus.Migrator.Core.ExportProcess
{
    public class ExporterJsonContractResolver : DefaultContractResolver
    {
        readonly IMasterKeyEncryption masterKey;
        
        public ExporterJsonContractResolver(IMasterKeyEncryption masterKey)
        {
            this.masterKey = masterKey;
        }
        
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
         
            // Passing true also finds the attribute on inherited members. An ignored property
            // still goes through the checks below.
            if (member.GetCustomAttributes(typeof(ExportSkippedAttribute), true).Any())
            {
                property.Ignored = true;
            }

            // Only properties are re-checked, because GetSetMethod(true) also finds non-public
            // setters. A field the base resolver left non-writable stays that way.
            if (!property.Writable) {
                var pi = member as PropertyInfo; // could be a field too
                if (pi != null)
                {
                    var hasSetMethod = pi.GetSetMethod(true) != null;
                    property.Writable = hasSetMethod;
                }
            }
            
            if (member.GetCustomAttributes(typeof(EncryptedAttribute), true).Any())
            {
                property.Converter = new EncryptedValueConverter(masterKey);
            }
            
            return property;
        }
    }
}
