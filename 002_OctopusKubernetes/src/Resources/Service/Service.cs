/*
 * Models a Kubernetes Service manifest and builds one from form-style inputs. BuildService parses
 * the annotation and port JSON arrays, treating blank or non-array text as an empty list. It
 * copies labels, selector, type and IP addresses, then returns null if HasValues finds nothing
 * worth keeping. ServiceSpec getters trim blank fields and turn them into null before HasValues
 * looks at them.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Kubernetes.Resources.Service
{
    public class Service : IHasValue
    {
        private ObjectMeta metadata;

        // We have ApiVersion as read/write for easy serialization/deserialization
        // but there's no scenario when it would be edited in the UI
         public string ApiVersion { get; set; } = "v1";
        public string Kind => "Service";

        // Metadata should be always included in the serialized output
        public ObjectMeta Metadata
        {
            get => metadata?.HasValues() == true ? metadata : null;
            set => metadata = value;
        }
        public ServiceSpec Spec { get; set; }

        /// <summary>
        /// Duplicate annotation keys make ToDictionary throw. Metadata is always assigned, but it
        /// reads back as null when ObjectMeta.HasValues is false.
        /// </summary>
        public static Service BuildService(
            string serviceName, string serviceAnnotations, string ports, string type, string clusterIp,
            string loadBalancerIp, IDictionary<string, string> labels = null, IDictionary<string, string> selector = null)
            => new Service
            {
                Metadata = new ObjectMeta
                {
                    Name = serviceName,
                    Labels = labels,
                    Annotations = JsonConvert.DeserializeObject<IEnumerable<KeyValueOption>>(serviceAnnotations.GetJsonArray())
                                                    .ToDictionary(k => k.Key, v => v.Value)
                                                    .Map(dict => new TypeConverters.StringDictionary(dict))
                },
                Spec = new ServiceSpec
                {
                    Selector = selector,
                    Ports = JsonConvert.DeserializeObject<List<ServicePort>>(ports.GetJsonArray()),
                    Type = type,
                    ClusterIP = clusterIp,
                    LoadBalancerIP = loadBalancerIp
                }
            }.Map(s => !s.HasValues() ? null : s);

        /// <summary>
        /// LoadBalancerIP counts only when Type is exactly LoadBalancer after trimming. For
        /// example, Type NodePort with only a load balancer IP gives false, so BuildService returns
        /// null.
        /// </summary>
        public bool HasValues() => Metadata != null || Spec?.Ports != null || Spec?.ClusterIP != null ||
                           (Spec?.Type == "LoadBalancer" && Spec?.LoadBalancerIP != null);
    }
}
