// Stand-in of the server core: the upgrade that turns IIS bindings from the older text form into JSON.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Octopus.Core.UpgradeScripts
{
    public static class Script0093MigrateIisBindingsToJson
    {
        public static bool IsJsonFormat(string bindings)
        {
            try
            {
                return JToken.Parse(bindings) is JArray;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }

        /// <summary>
        /// Splits the older form, bindings separated by "|" or line breaks, each a protocol and
        /// "ipAddress:port:host" separated by white space; "http *:80:www.example.com|https *:443"
        /// gives two bindings. A binding without a protocol is http.
        /// </summary>
        public static List<Binding> SplitFunctionLikeInCalamari(string bindings)
        {
            return bindings.Split('|', '\r', '\n')
                .Select(entry => entry.Trim())
                .Where(entry => entry.Length > 0)
                .Select(entry =>
                {
                    var parts = entry.Split((char[]) null, 2, System.StringSplitOptions.RemoveEmptyEntries);
                    var address = (parts.Length == 2 ? parts[1] : parts[0]).Split(':');
                    return new Binding
                    {
                        Protocol = parts.Length == 2 ? parts[0] : "http",
                        IpAddress = address[0],
                        Port = address.Length > 1 ? address[1] : "",
                        Host = address.Length > 2 ? address[2] : "",
                        Enabled = true
                    };
                })
                .ToList();
        }

        public class Binding
        {
            [JsonProperty("protocol")]
            public string Protocol { get; set; }

            [JsonProperty("ipAddress")]
            public string IpAddress { get; set; }

            [JsonProperty("port")]
            public string Port { get; set; }

            [JsonProperty("host")]
            public string Host { get; set; }

            [JsonProperty("enabled")]
            public bool Enabled { get; set; }
        }
    }
}
