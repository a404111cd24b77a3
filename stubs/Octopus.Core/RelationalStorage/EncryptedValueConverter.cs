// Stand-in of the server core: writes a member marked [Encrypted] as an encrypted object ("Ciphertext", "Salt") and reads it back.
using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Security.MasterKey;

namespace Octopus.Core.RelationalStorage
{
    /// <summary>
    /// For string and byte[] members. Reading also accepts a plain value, taken as it stands.
    /// </summary>
    public class EncryptedValueConverter : JsonConverter
    {
        readonly IMasterKeyEncryption encryption;

        public EncryptedValueConverter(IMasterKeyEncryption encryption)
        {
            this.encryption = encryption;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string) || objectType == typeof(byte[]);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var plaintext = value as byte[] ?? Encoding.UTF8.GetBytes((string) value);
            Encrypt(encryption, plaintext).WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = Load(reader);
            if (objectType != typeof(byte[]))
                return DecryptToString(encryption, token);
            return token is JObject encrypted ? encryption.ToPlaintext(encrypted.ToObject<EncryptedBytes>()) : token.ToObject<byte[]>();
        }

        /// <summary>
        /// Loads the current token with strings inside it kept as written, not parsed as dates.
        /// </summary>
        internal static JToken Load(JsonReader reader)
        {
            var dateParseHandling = reader.DateParseHandling;
            reader.DateParseHandling = DateParseHandling.None;
            try
            {
                return JToken.Load(reader);
            }
            finally
            {
                reader.DateParseHandling = dateParseHandling;
            }
        }

        internal static JToken Encrypt(IMasterKeyEncryption encryption, byte[] plaintext)
        {
            return plaintext == null ? JValue.CreateNull() : JObject.FromObject(encryption.ToCiphertext(plaintext));
        }

        internal static JToken Encrypt(IMasterKeyEncryption encryption, string plaintext)
        {
            return Encrypt(encryption, plaintext == null ? null : Encoding.UTF8.GetBytes(plaintext));
        }

        /// <summary>
        /// An encrypted object gives its plaintext; any other token its own text (null for null),
        /// a date that the reader parsed from a string in ISO form.
        /// </summary>
        internal static string DecryptToString(IMasterKeyEncryption encryption, JToken token)
        {
            if (token is JObject encrypted)
                return Encoding.UTF8.GetString(encryption.ToPlaintext(encrypted.ToObject<EncryptedBytes>()));
            if (token == null || token.Type == JTokenType.Null)
                return null;
            return token.Type == JTokenType.String ? (string) token : token.ToString(Formatting.None).Trim('"');
        }
    }
}
