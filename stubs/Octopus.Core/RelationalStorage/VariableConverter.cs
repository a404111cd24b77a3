// Stand-in of the server core: writes a variable as usual, except that a sensitive variable's value is encrypted.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Variables;
using Octopus.Core.Security.MasterKey;

namespace Octopus.Core.RelationalStorage
{
    public class VariableConverter : JsonConverter
    {
        /// <summary>
        /// Set while the variable itself is (de)serialized by the serializer it was handed, so
        /// that this converter steps aside for that one call.
        /// </summary>
        [ThreadStatic] static bool converting;

        readonly IMasterKeyEncryption encryption;

        public VariableConverter(IMasterKeyEncryption encryption)
        {
            this.encryption = encryption;
        }

        public override bool CanConvert(Type objectType)
        {
            return !converting && typeof(VariableDeclaration).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var variable = (VariableDeclaration) value;
            var json = Converting(() => JObject.FromObject(variable, serializer));
            if (variable.IsSensitive)
                json[nameof(VariableDeclaration.Value)] = EncryptedValueConverter.Encrypt(encryption, variable.Value);
            json.WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = EncryptedValueConverter.Load(reader);
            if (!(token is JObject json))
                return null;

            json[nameof(VariableDeclaration.Value)] = EncryptedValueConverter.DecryptToString(encryption, json[nameof(VariableDeclaration.Value)]);
            return Converting(() => json.ToObject(objectType, serializer));
        }

        static T Converting<T>(Func<T> action)
        {
            converting = true;
            try
            {
                return action();
            }
            finally
            {
                converting = false;
            }
        }
    }
}
