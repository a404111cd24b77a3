/*
 * Turns the flat string property dictionary of a Kubernetes containers action into typed resource
 * objects: custom resources, a secret, a config map, a deployment, a service and an ingress. Each
 * builder looks up its known keys, substitutes null for any missing key, and hands the values to
 * the matching resource type's static factory. Label settings are stored as JSON text, so they are
 * converted with GetJsonObject and then deserialized into string dictionaries. The secret and
 * config map builders first check a comma-separated enabled-features list. The methods are static,
 * share no state and can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Extensibility.Actions.ActionHandlers.Validation;
using Octopus.Extensibility.Actions.ActionHandlers.Validation.Messages;
using Octopus.Kubernetes.Resources;
using Octopus.Kubernetes.Resources.Configmap;
using Octopus.Kubernetes.Resources.CustomResource;
using Octopus.Kubernetes.Resources.Deployment;
using Octopus.Kubernetes.Resources.Ingress;
using Octopus.Kubernetes.Resources.Service;
using static Octopus.Kubernetes.Resources.YamlPropertyExtensions;
using KA = Octopus.Extensibility.Actions.KnownVariables.Action;
using KU = Octopus.Extensibility.Actions.KnownVariables.Actions.KubernetesContainers;

namespace Octopus.Kubernetes
{
    partial class KubernetesValidation: IDeploymentActionValidator
    {
        /// <summary>
        /// Reports whether a feature is switched on for the action. Returns true only when the
        /// EnabledFeatures property exists, is not null, and one of its comma-separated entries
        /// equals the feature name.
        /// </summary>
        static bool FeatureEnabled(DeploymentActionValidationContext deploymentAction, string feature)
        {
            if (deploymentAction.Properties.TryGetValue(KA.EnabledFeatures, out var enabledFeatures))
            {
                // A key that is present but holds null counts as disabled. Without this check,
                // Split would throw a NullReferenceException.
                if (enabledFeatures == null)
                {
                    return false;
                }

                // Entries are not trimmed, and the match is exact and case-sensitive. For "A,B"
                // and feature "B" the result is true. For "A, B" the entry is " B", so the result
                // is false.
                return enabledFeatures.Split(',').Contains(feature);
            }

            return false;
        }
        
        static IEnumerable<IDictionary<object, object>> BuildCustomResource(
            IReadOnlyDictionary<string, string> dict)
        {
            // When no custom resource YAML is stored, null is passed through and the factory
            // decides the result.
            return CustomResource.BuildCustomResource(dict.TryGetValue(KU.CustomResourceYaml, out var customResource) ? customResource : null);
        }

        static Secret BuildSecret(
            IReadOnlyDictionary<string, string> dict)
        {
            // Repeats the feature test inline against the raw dictionary. When the secret feature
            // is not listed, the method returns null, so callers must handle a missing secret.
            if(!dict.TryGetValue(KA.EnabledFeatures, out var enabledFeatures) || !enabledFeatures.Split(',').Contains(KnownFeatures.KubernetesSecret)) return null;

            // Secret values are stored as JSON and parsed into a dictionary before the call. The
            // deployment labels go through GetJsonObject and JsonConvert in the same way as in
            // every other builder here.
            return Secret.BuildGenericSecret(
                dict.TryGetValue(KU.SecretName, out string secretName) ? secretName : null,
                dict.TryGetValue(KU.SecretValues, out var secretValues) ? secretValues.DeserializeJsonDictionary() : null,
                JsonConvert.DeserializeObject<Dictionary<string, string>>((dict.TryGetValue(KU.DeploymentLabels, out var deploymentLabels) ? deploymentLabels : null).GetJsonObject()));
        }

        static ConfigMap BuildConfigMap(
            IReadOnlyDictionary<string, string> dict)
        {
            // Uses the same gate as the secret, keyed on the config map feature. If that feature
            // is absent, the method returns null.
            if(!dict.TryGetValue(KA.EnabledFeatures, out var enabledFeatures) || !enabledFeatures.Split(',').Contains(KnownFeatures.KubernetesConfigMap)) return null;

            // Unlike the secret builder, this one passes the config map values to the factory as
            // the raw stored string, without deserializing them first.
            return ConfigMap.BuildConfigMap(
                dict.TryGetValue(KU.ConfigMapName, out var configMapName) ? configMapName : null,
                dict.TryGetValue(KU.ConfigMapValues, out var configMapValues) ? configMapValues : null,
                JsonConvert.DeserializeObject<Dictionary<string, string>>((dict.TryGetValue(KU.DeploymentLabels, out var deploymentLabels) ? deploymentLabels : null).GetJsonObject()));
        }

        static Deployment BuildDeployment(
            IReadOnlyDictionary<string, string> dict)
        {
            // Every argument is a string or null and is matched to the factory by position.
            // Swapping two lines would still compile but would send values to the wrong settings.
            // Two keys are written as literal strings rather than KU constants. The final argument
            // is always null.
            return Deployment.BuildDeployment(
                dict.TryGetValue(KU.DeploymentName, out var deploymentName) ? deploymentName : null,
                dict.TryGetValue(KU.Replicas, out var replicas) ? replicas : null,
                dict.TryGetValue("Octopus.Action.KubernetesContainers.DeploymentPaused", out var paused) ? paused : null,
                dict.TryGetValue(KU.ProgressDeadlineSeconds, out var progressDeadlineSeconds) ? progressDeadlineSeconds : null,
                dict.TryGetValue(KU.TerminationGracePeriodSeconds, out var terminationGracePeriodSeconds) ? terminationGracePeriodSeconds : null,
                dict.TryGetValue(KU.DeploymentStyle, out var deploymentStyle) ? deploymentStyle : null,
                dict.TryGetValue(KU.MaxSurge, out var maxSurge) ? maxSurge : null,
                dict.TryGetValue(KU.MaxUnavailable, out var maxUnavailable) ? maxUnavailable : null,
                dict.TryGetValue(KU.Containers, out var containers) ? containers : null,
                dict.TryGetValue("Octopus.Action.KubernetesContainers.CombinedVolumes", out var volumes) ? volumes : null,
                dict.TryGetValue(KU.PodSecurityFsGroup, out var podSecurityFsGroup) ? podSecurityFsGroup : null,
                dict.TryGetValue(KU.PodSecurityRunAsGroup, out var podSecurityRunAsGroup) ? podSecurityRunAsGroup : null,
                dict.TryGetValue(KU.PodSecurityRunAsUser, out var podSecurityRunAsUser) ? podSecurityRunAsUser : null,
                dict.TryGetValue(KU.PodSecurityRunAsNonRoot, out var podSecurityRunAsNonRoot) ? podSecurityRunAsNonRoot : null,
                dict.TryGetValue(KU.PodSecuritySeLinuxLevel, out var podSecuritySeLinuxLevel) ? podSecuritySeLinuxLevel : null,
                dict.TryGetValue(KU.PodSecuritySeLinuxRole, out var podSecuritySeLinuxRole) ? podSecuritySeLinuxRole : null,
                dict.TryGetValue(KU.PodSecuritySeLinuxType, out var podSecuritySeLinuxType) ? podSecuritySeLinuxType : null,
                dict.TryGetValue(KU.PodSecuritySeLinuxUser, out var podSecuritySeLinuxUser) ? podSecuritySeLinuxUser : null,
                dict.TryGetValue(KU.PodSecuritySupplementalGroups, out var podSecuritySupplementalGroups) ? podSecuritySupplementalGroups : null,
                dict.TryGetValue(KU.PodSecuritySysctls, out var podSecuritySysctls) ? podSecuritySysctls : null,
                dict.TryGetValue(KU.DeploymentAnnotations, out var deploymentAnnotations) ? deploymentAnnotations : null,
                dict.TryGetValue(KU.PodAnnotations, out var podAnnotations) ? podAnnotations : null,
                dict.TryGetValue(KU.PodAffinity, out var podAffinity) ? podAffinity : null,
                dict.TryGetValue(KU.PodAntiAffinity, out var podAntiAffinity) ? podAntiAffinity : null,
                dict.TryGetValue(KU.NodeAffinity, out var nodeAffinity) ? nodeAffinity : null,
                JsonConvert.DeserializeObject<Dictionary<string, string>>((dict.TryGetValue(KU.DeploymentLabels, out var deploymentLabels) ? deploymentLabels : null).GetJsonObject()),
                null);
        }

        /// <summary>
        /// Builds the service from its name, annotations, ports, type and IP settings. It takes two
        /// label dictionaries: the deployment labels and the selector labels.
        /// </summary>
        static Service BuildService(
            IReadOnlyDictionary<string, string> dict)
        {
            // Both label arguments go through the same GetJsonObject-then-deserialize path. A
            // missing key for either one passes null into GetJsonObject.
            return Service.BuildService(
                dict.TryGetValue(KU.ServiceName, out var serviceName) ? serviceName : null,
                dict.TryGetValue(KU.LoadBalancerAnnotations, out var loadBalancerAnnotations) ? loadBalancerAnnotations : null,
                dict.TryGetValue(KU.ServicePorts, out var servicePorts) ? servicePorts : null,
                dict.TryGetValue(KU.ServiceType, out var serviceType) ? serviceType : null,
                dict.TryGetValue(KU.ServiceClusterIp, out var serviceClusterIp) ? serviceClusterIp : null,
                dict.TryGetValue(KU.ServiceLoadBalancerIp, out var serviceLoadBalancerIp) ? serviceLoadBalancerIp : null,
                JsonConvert.DeserializeObject<Dictionary<string, string>>((dict.TryGetValue(KU.DeploymentLabels, out var deploymentLabels) ? deploymentLabels : null).GetJsonObject()),
                JsonConvert.DeserializeObject<Dictionary<string, string>>((dict.TryGetValue(KU.SelectorLabels, out var selectorLabels) ? selectorLabels : null).GetJsonObject()));
        }

        /// <summary>
        /// Builds the ingress from its name, annotations, rules, TLS certificates and default rule
        /// settings, plus the deployment labels.
        /// </summary>
        static Ingress BuildIngress(IReadOnlyDictionary<string, string> dict)
        {
            // The default rule port and service name are passed as separate raw strings alongside
            // the rules. How they combine is left to Ingress.BuildIngress.
            return Ingress.BuildIngress(
                dict.TryGetValue(KU.IngressName, out var ingressName) ? ingressName : null,
                dict.TryGetValue(KU.IngressAnnotations, out var ingressAnnotations) ? ingressAnnotations : null,
                dict.TryGetValue(KU.IngressRules, out var ingressRules) ? ingressRules : null,
                dict.TryGetValue(KU.IngressTlsCertificates, out var ingressTlsCertificates) ? ingressTlsCertificates : null,
                dict.TryGetValue(KU.DefaultRulePort, out var defaultRulePort) ? defaultRulePort : null,
                dict.TryGetValue(KU.DefaultRuleServiceName, out var defaultRuleServiceName) ? defaultRuleServiceName : null,
                JsonConvert.DeserializeObject<Dictionary<string, string>>((dict.TryGetValue(KU.DeploymentLabels, out var deploymentLabels) ? deploymentLabels : null).GetJsonObject()));
        }
    }
}
