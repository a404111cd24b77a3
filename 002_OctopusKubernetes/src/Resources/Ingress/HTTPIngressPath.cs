using System.Linq;
using Newtonsoft.Json;
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.Ingress
{
    /// <summary>
    /// One path-to-backend route. The JSON names map the key/value/option triple from the input
    /// onto Path, Port and ServiceName.
    /// </summary>
    public class HTTPIngressPath
    {
        private IngressBackend backend;

        [JsonProperty(PropertyName = "key")]
        public string Path { get; set; }

        [YamlIgnore]
        // Path must be empty (meaning "/') or start with "/"
        public bool PathValid => Path.IsEmptyOrVariable() || Path.StartsWith("/");

        public IngressBackend Backend
        {
            get => backend?.HasValues() == true ? backend : null;
            set => backend = value;
        }

        [YamlIgnore]
        // json uses 'name' and 'value' to create simple key/value object arrays
        // when reading from a variable, but 'key' and 'value' in agent scenarios
        [JsonProperty(PropertyName = "value")]
        public string Port
        {
            // Reads through Backend, which is null when both fields are blank, so this returns
            // null rather than an empty backend.
            get => Backend?.ServicePort;
            set {
                // The setter creates the backend on demand so that Port and ServiceName can be set
                // in either order.
                if (backend == null)
                {
                    backend = new IngressBackend();
                }
                backend.ServicePort = value;
            }
        }

        [YamlIgnore]
        // json uses 'name' and 'value' to create simple key/value object arrays
        // when reading from a variable, but 'key' and 'value' in agent scenarios
        [JsonProperty(PropertyName = "option")]
        public string ServiceName
        {
            get => Backend?.ServiceName;
            set
            {
                if (backend == null)
                {
                    backend = new IngressBackend();
                }
                backend.ServiceName = value;
            }
        }
    }
}
