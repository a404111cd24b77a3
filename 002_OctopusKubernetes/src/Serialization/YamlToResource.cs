using System.Collections.Generic;
using Octopus.Extensibility.Actions.Session;
using Octopus.Kubernetes.Resources.Deployment;
using Octopus.Kubernetes.Resources.Ingress;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Octopus.Kubernetes.Serialization
{
    /// <summary>
    /// Reads Kubernetes YAML into the resource model. The model was written for the step form, so
    /// a few of its types are read through the *Definition subclasses, which fill the model from
    /// the YAML fields: pod specs (containers, init containers, volumes, tolerations), probes (the
    /// handler sets the probe type) and affinity (the terms become the form rows the model builds
    /// them from). Fields the model does not hold are skipped.
    /// </summary>
    public static class YamlToResource
    {
        static readonly IDeserializer Deserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .WithTypeMapping<PodSpec, PodSpecDefinition>()
            .WithTypeMapping<Probe, ProbeDefinition>()
            .WithTypeMapping<Affinity, AffinityDefinition>()
            .WithAttributeOverride<PodSpec>(s => s.Containers, new YamlIgnoreAttribute())
            .WithAttributeOverride<PodSpec>(s => s.Volumes, new YamlIgnoreAttribute())
            .WithAttributeOverride<Probe>(p => p.Exec, new YamlIgnoreAttribute())
            .WithAttributeOverride<Probe>(p => p.HttpGet, new YamlIgnoreAttribute())
            .WithAttributeOverride<Probe>(p => p.TcpSocket, new YamlIgnoreAttribute())
            .WithAttributeOverride<IngressSpec>(s => s.Tls, new YamlIgnoreAttribute())
            .IgnoreUnmatchedProperties()
            .Build();

        static readonly ISerializer Serializer = new SerializerBuilder().Build();

        /// <summary>
        /// Reads one of a prepared deployment's Kubernetes objects as a deployment.
        /// </summary>
        public static Deployment Parse(IndexedVariable kubernetesObject) => Parse<Deployment>(kubernetesObject.Value);

        public static T Parse<T>(string yaml) => Deserializer.Deserialize<T>(yaml);

        /// <summary>
        /// Reads one document as CustomResource.BuildCustomResource returns it.
        /// </summary>
        public static T Parse<T>(IDictionary<object, object> resource) => Parse<T>(Serializer.Serialize(resource));
    }
}
