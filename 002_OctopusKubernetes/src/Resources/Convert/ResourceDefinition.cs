using System.Collections.Generic;
using System.Linq;
using Octopus.Extensibility.Actions.ActionHandlers.Validation;
using Octopus.Kubernetes.Serialization;
using ConfigMapResource = Octopus.Kubernetes.Resources.Configmap.ConfigMap;
using DeploymentResource = Octopus.Kubernetes.Resources.Deployment.Deployment;
using IngressResource = Octopus.Kubernetes.Resources.Ingress.Ingress;
using KU = Octopus.Extensibility.Actions.KnownVariables.Actions.KubernetesContainers;
using ServiceResource = Octopus.Kubernetes.Resources.Service.Service;

namespace Octopus.Kubernetes.Resources.Convert
{
    /// <summary>
    /// One resource a step defines: its metadata name and namespace as written, and the resource
    /// read into the model.
    /// </summary>
    public class ResourceDefinition<T>
    {
        public string Name { get; set; }
        public string Namespace { get; set; }
        public T Definition { get; set; }
    }

    /// <summary>
    /// Reads the resources a step defines in its YAML (the CustomResourceYaml property, one
    /// resource a document). With no YAML every accessor gives null; otherwise a missing
    /// deployment, service or ingress gives null and missing config maps or secrets an empty list.
    /// </summary>
    public static class DeploymentActionResources
    {
        const string Metadata = "metadata";

        public static ResourceDefinition<DeploymentResource> Deployment(this DeploymentAction action) => Definitions<DeploymentResource>(action, "Deployment")?.FirstOrDefault();

        public static ResourceDefinition<ServiceResource> Service(this DeploymentAction action) => Definitions<ServiceResource>(action, "Service")?.FirstOrDefault();

        public static ResourceDefinition<IngressResource> Ingress(this DeploymentAction action) => Definitions<IngressResource>(action, "Ingress")?.FirstOrDefault();

        public static IList<ResourceDefinition<ConfigMapResource>> ConfigMaps(this DeploymentAction action) => Definitions<ConfigMapResource>(action, "ConfigMap");

        public static IList<ResourceDefinition<Secret>> Secrets(this DeploymentAction action) => Definitions<Secret>(action, "Secret");

        static IList<ResourceDefinition<T>> Definitions<T>(DeploymentAction action, string kind)
        {
            if (action.Properties == null || !action.Properties.TryGetValue(KU.CustomResourceYaml, out var yaml) || string.IsNullOrWhiteSpace(yaml))
                return null;

            return CustomResource.CustomResource.BuildCustomResource(yaml)
                .Where(r => r.TryGetValue("kind", out var resourceKind) && kind.Equals(resourceKind))
                .Select(r => new ResourceDefinition<T>
                {
                    Name = MetadataField(r, "name"),
                    Namespace = MetadataField(r, "namespace"),
                    Definition = YamlToResource.Parse<T>(r)
                })
                .ToList();
        }

        static string MetadataField(IDictionary<object, object> resource, string field)
        {
            return resource.TryGetValue(Metadata, out var metadata) && metadata is IDictionary<object, object> fields && fields.TryGetValue(field, out var value)
                ? value?.ToString()
                : null;
        }
    }
}
