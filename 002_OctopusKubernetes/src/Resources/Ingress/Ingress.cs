/*
 * Models a Kubernetes Ingress manifest and builds one from form-style inputs: JSON arrays of
 * annotations, rules and TLS entries, plus a default backend port and service name. BuildIngress
 * sends each array through GetJsonArray, so blank or non-array text becomes an empty list. It
 * returns null when HasValues finds neither metadata nor rules. Getters on the nested types turn
 * empty parts into null, which is how empty sections count as absent.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.CoreUtilities.Extensions;
using Octopus.Server.Extensibility.HostServices.Infrastructure;
using YamlDotNet.Serialization;
using Octopus.Kubernetes.TypeConverters;


namespace Octopus.Kubernetes.Resources.Ingress
{
    public class Ingress: IHasValue
    { 
        private ObjectMeta metadata;

         public string ApiVersion { get; set; } = "extensions/v1beta1";

        public string Kind => "Ingress";

        // Metadata should be always included in the serialized output
        public ObjectMeta Metadata
        {
            // Returns null unless the ObjectMeta reports values, so an empty metadata object
            // counts as absent in HasValues.
            get => metadata?.HasValues() == true ? metadata : null;
            set => metadata = value;
        }

        public IngressSpec Spec { get; set; }

        /// <summary>
        /// Raw TLS entries as deserialized, kept beside the derived Spec.Tls and not written to
        /// YAML.
        /// </summary>
        [YamlIgnore]
        public System.Collections.Generic.ICollection<IngressTlsCertificate> TlsCertificates { get; private set; }

        public static Ingress BuildIngress(
            string ingressName, string ingressAnnotations, string ingressRules, string ingressTls, string defaultPort, string defaultServiceName, Dictionary<string, string> labels = null)
        {
            var tls = JsonConvert.DeserializeObject<List<IngressTlsCertificate>>(ingressTls.GetJsonArray());

            // A blank certificate variable name gives a null secret name; otherwise the name is
            // derived from a #{...} reference. Hosts are trimmed and blanks dropped. Duplicate
            // annotation keys make ToDictionary throw.
            return new Ingress
            {
                Metadata = new ObjectMeta
                {
                    Name = ingressName,
                    Annotations = JsonConvert.DeserializeObject<IEnumerable<KeyValueOption>>(ingressAnnotations.GetJsonArray())
                                  .ToDictionary(k => k.Key, v => v.Value)
                                  .Map(dict => new StringDictionary(dict)),
                    Labels = labels
                },
                Spec = new IngressSpec
                {
                    Rules = JsonConvert.DeserializeObject<List<IngressRule>>(ingressRules.GetJsonArray()),
                    Backend = new IngressBackend
                    {
                        ServicePort = defaultPort,
                        ServiceName = defaultServiceName
                    },
                    // Take the json list of options and turn them
                    // into a list of IngressTls. Note that these *cannot*
                    // be set as OctopusStepParameters - it's just a construct
                    // for joining together various JSON resources
                    Tls = tls.Select(t => new IngressTls(
                                string.IsNullOrWhiteSpace(t.CertificateVariableName) // SecretName will be null if the control value is blank
                                    ? null
                                    : Secret.CertificateSecretName($"#{{{t.CertificateVariableName}}}"),
                                t.Hosts.NullTrimmedCollectionWithWhitespace()))
                },
                TlsCertificates = tls
            }.Map(i => !i.HasValues() ? null : i);
        }

        public Ingress SetAllRulesToServiceName(string serviceName)
        {
            // Only backends with a service name or port are changed, because
            // HTTPIngressPath.Backend hides empty ones. Null rules, rules without Http and null
            // paths are skipped. The backend objects are the ones held by Spec, so the change
            // sticks.
            Spec?.Rules?.SelectMany(r => r?.Http?.Paths ?? Enumerable.Empty<HTTPIngressPath>())
                       .Select(p => p?.Backend)
                       .Where(b => b != null)
                       .ForEach(b => b.ServiceName = serviceName);

            return this;
        }

        /// <summary>
        /// A Spec holding only a default backend or TLS still counts as empty here.
        /// </summary>
        public bool HasValues() => Metadata != null || Spec?.Rules != null;
    }
}
