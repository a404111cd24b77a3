// Stand-in of the server core: the converter of machine health statuses. No document of this stand-in carries a status, so it converts nothing.
using System;
using Newtonsoft.Json;

namespace Octopus.Core.RelationalStorage
{
    public class MachineStatusConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return false;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
