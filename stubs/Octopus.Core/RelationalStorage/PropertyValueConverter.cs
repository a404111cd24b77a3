// Stand-in of the server core: writes a step or action property as its text, or, when sensitive, with its value encrypted.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model;
using Octopus.Core.Security.MasterKey;

namespace Octopus.Core.RelationalStorage
{
    /// <summary>
    /// A plain property is a JSON string; a sensitive one {"IsSensitive": true, "Value": {encrypted}}.
    /// </summary>
    public class PropertyValueConverter : JsonConverter
    {
        readonly IMasterKeyEncryption encryption;

        public PropertyValueConverter(IMasterKeyEncryption encryption)
        {
            this.encryption = encryption;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(PropertyValue);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var property = (PropertyValue) value;
            if (!property.IsSensitive)
            {
                writer.WriteValue(property.Value);
                return;
            }

            new JObject
            {
                [nameof(PropertyValue.IsSensitive)] = true,
                [nameof(PropertyValue.Value)] = EncryptedValueConverter.Encrypt(encryption, property.Value)
            }.WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = EncryptedValueConverter.Load(reader);
            if (token is JObject property)
                return new PropertyValue(EncryptedValueConverter.DecryptToString(encryption, property[nameof(PropertyValue.Value)]), property.Value<bool>(nameof(PropertyValue.IsSensitive)));
            return new PropertyValue(EncryptedValueConverter.DecryptToString(encryption, token));
        }
    }
}
