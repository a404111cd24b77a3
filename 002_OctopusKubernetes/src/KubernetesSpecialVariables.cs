/*
 * Holds the string names of Kubernetes and Helm step settings as compile-time constants, grouped
 * in nested static classes, so callers refer to a setting by member instead of by literal. Most
 * keys share the Octopus.Action.KubernetesContainers. prefix, feature flags use Octopus.Features.,
 * and step types use Octopus. followed by the step name. Two helper methods build per-entry keys
 * by putting a caller-supplied key inside brackets. A closing group of aliases reuses earlier
 * constants, so two member names give the identical string.
 */
namespace Octopus.Kubernetes
{
    /// <summary>
    /// Public const strings are copied into each compiled caller, so a changed value here only
    /// reaches other assemblies once they are rebuilt.
    /// </summary>
    public static class KubernetesSpecialVariables
    {
        public static class Action
        {
           /// <summary>
           /// Member names and their string values do not always match, so find a key by its value
           /// rather than by its member name.
           /// </summary>
           public static class Kubernetes
            {
                // Step Type
                public const string DeployContainersActionName = "Octopus.KubernetesDeployContainers";
                /// <summary>
                /// Step type names join Octopus. directly to the step name with no further dot,
                /// unlike the dotted setting keys below.
                /// </summary>
                public const string DeployRawYamlActionName = "Octopus.KubernetesDeployRawYaml";
                public const string DeployServiceActionName = "Octopus.KubernetesDeployService";
                public const string DeployIngressActionName = "Octopus.KubernetesDeployIngress";
                public const string DeployConfigMapActionName = "Octopus.KubernetesDeployConfigMap";
                public const string DeploySecretActionName = "Octopus.KubernetesDeploySecret";

                /// <summary>
                /// This key uses the Octopus.Kubernetes. prefix, unlike the KubernetesContainers
                /// keys that follow.
                /// </summary>
                public const string SelectionStrategyVersion = "Octopus.Kubernetes.SelectionStrategyVersion";
                /// <summary>
                /// This string and the next three carry no prefix at all, so they never equal any
                /// of the prefixed keys and compare as plain text.
                /// </summary>
                public const string SelectionStrategyVersion2 = "SelectionStrategyVersion2";
                public const string RollingUpdate = "RollingUpdate";
                public const string Recreate = "Recreate";
                public const string BlueGreen = "BlueGreen";

                /// <summary>
                /// Each name setting here has separate Computed or Template counterparts with
                /// distinct strings, so each is its own key.
                /// </summary>
                public const string DeploymentName = "Octopus.Action.KubernetesContainers.DeploymentName";
                public const string ComputedDeploymentName = "Octopus.Action.KubernetesContainers.ComputedDeploymentName";
                public const string DeploymentPaused = "Octopus.Action.KubernetesContainers.DeploymentPaused";
                public const string ProgressDeadlineSeconds = "Octopus.Action.KubernetesContainers.ProgressDeadlineSeconds";
                public const string TerminationGracePeriodSeconds = "Octopus.Action.KubernetesContainers.TerminationGracePeriodSeconds";
                public const string DeploymentNameTemplate = "Octopus.Action.KubernetesContainers.DeploymentNameTemplate";
                public const string ServiceName = "Octopus.Action.KubernetesContainers.ServiceName";
                public const string IngressName = "Octopus.Action.KubernetesContainers.IngressName";
                public const string SecretNames = "Octopus.Action.KubernetesContainers.SecretNames";
                public const string CustomResourceNames = "Octopus.Action.KubernetesContainers.CustomResourceNames";

                public const string IngressAnnotations = "Octopus.Action.KubernetesContainers.IngressAnnotations";
                public const string IngressTlsCertificates = "Octopus.Action.KubernetesContainers.IngressTlsCertificates";
                public const string DeploymentLabels = "Octopus.Action.KubernetesContainers.DeploymentLabels";
                public const string SelectorLabels = "Octopus.Action.KubernetesContainers.SelectorLabels";
                public const string DeploymentStyle = "Octopus.Action.KubernetesContainers.DeploymentStyle";
                public const string MaxUnavailable = "Octopus.Action.KubernetesContainers.MaxUnavailable";
                public const string MaxSurge = "Octopus.Action.KubernetesContainers.MaxSurge";
                /// <summary>
                /// The value ends in .Containers, not DeploymentContainers, and the alias
                /// Containers further down yields this same string.
                /// </summary>
                public const string DeploymentContainers = "Octopus.Action.KubernetesContainers.Containers";
                /// <summary>
                /// The three affinity values drop the Settings suffix that their member names
                /// carry, so PodAffinitySettings gives a key ending in .PodAffinity.
                /// </summary>
                public const string PodAffinitySettings = "Octopus.Action.KubernetesContainers.PodAffinity";
                public const string PodAntiAffinitySettings = "Octopus.Action.KubernetesContainers.PodAntiAffinity";
                public const string NodeAffinitySettings = "Octopus.Action.KubernetesContainers.NodeAffinity";
                public const string CombinedVolumes = "Octopus.Action.KubernetesContainers.CombinedVolumes";
                public const string IngressRules = "Octopus.Action.KubernetesContainers.IngressRules";
                public const string Replicas = "Octopus.Action.KubernetesContainers.Replicas";
                public const string DeploymentAnnotations = "Octopus.Action.KubernetesContainers.DeploymentAnnotations";
                public const string PodAnnotations = "Octopus.Action.KubernetesContainers.PodAnnotations";
                public const string ServicePorts = "Octopus.Action.KubernetesContainers.ServicePorts";
                public const string ServiceType = "Octopus.Action.KubernetesContainers.ServiceType";
                public const string LoadBalancerAnnotations = "Octopus.Action.KubernetesContainers.LoadBalancerAnnotations";
                public const string ServiceClusterIp = "Octopus.Action.KubernetesContainers.ServiceClusterIp";
                public const string ServiceLoadBalancerIp = "Octopus.Action.KubernetesContainers.ServiceLoadBalancerIp";

                /// <summary>
                /// Feature flags use the Octopus.Features. prefix instead of the action prefix, so
                /// a feature name and its matching setting key are different strings.
                /// </summary>
                public const string DeploymentFeature = "Octopus.Features.KubernetesDeployment";
                public const string ServiceFeature = "Octopus.Features.KubernetesService";
                public const string IngressFeature = "Octopus.Features.KubernetesIngress";
                public const string CustomResourceFeature = "Octopus.Features.KubernetesCustomResource";


                //configmap secrets
                public const string ConfigMapFeature = "Octopus.Features.KubernetesConfigMap";
                /// <summary>
                /// ConfigMapEnabled and ConfigMapFeature are two separate strings, one under the
                /// action prefix and one under the features prefix.
                /// </summary>
                public const string ConfigMapEnabled = "Octopus.Action.KubernetesContainers.KubernetesConfigMapEnabled";
                public const string SecretEnabled = "Octopus.Action.KubernetesContainers.KubernetesSecretEnabled";
                public const string SecretFeature = "Octopus.Features.KubernetesSecret";
                public const string DefaultRulePort = "Octopus.Action.KubernetesContainers.DefaultRulePort";
                public const string DefaultRuleServiceName = "Octopus.Action.KubernetesContainers.DefaultRuleServiceName";
                public const string ConfigMapName = "Octopus.Action.KubernetesContainers.ConfigMapName";
                public const string ConfigMapValues = "Octopus.Action.KubernetesContainers.ConfigMapValues";
                public const string ConfigMapFiles = "Octopus.Action.KubernetesContainers.ConfigMapFiles";
                public const string ComputedConfigMapName = "Octopus.Action.KubernetesContainers.ComputedConfigMapName";

                public const string SecretName = "Octopus.Action.KubernetesContainers.SecretName";
                public const string SecretValues = "Octopus.Action.KubernetesContainers.SecretValues";
                public const string SecretFiles = "Octopus.Action.KubernetesContainers.SecretFiles";
                public const string ComputedSecretName = "Octopus.Action.KubernetesContainers.ComputedSecretName";

                public const string ConfigMapNameTemplate =
                    "Octopus.Action.KubernetesContainers.ConfigMapNameTemplate";
                public const string SecretNameTemplate =
                    "Octopus.Action.KubernetesContainers.SecretNameTemplate";

                public const string ComputedLabels = "Octopus.Action.KubernetesContainers.ComputedLabels";

                /// <summary>
                /// Each pod security setting is a flat key sharing the PodSecurity stem, with no
                /// per-entry helper like the config map data ones.
                /// </summary>
                public const string PodSecurityFsGroup = "Octopus.Action.KubernetesContainers.PodSecurityFsGroup";
                public const string PodSecurityRunAsGroup = "Octopus.Action.KubernetesContainers.PodSecurityRunAsGroup";
                public const string PodSecurityRunAsUser = "Octopus.Action.KubernetesContainers.PodSecurityRunAsUser";
                public const string PodSecurityRunAsNonRoot = "Octopus.Action.KubernetesContainers.PodSecurityRunAsNonRoot";
                public const string PodSecuritySeLinuxLevel = "Octopus.Action.KubernetesContainers.PodSecuritySeLinuxLevel";
                public const string PodSecuritySeLinuxRole = "Octopus.Action.KubernetesContainers.PodSecuritySeLinuxRole";
                public const string PodSecuritySeLinuxType = "Octopus.Action.KubernetesContainers.PodSecuritySeLinuxType";
                public const string PodSecuritySeLinuxUser = "Octopus.Action.KubernetesContainers.PodSecuritySeLinuxUser";
                public const string PodSecuritySysctls = "Octopus.Action.KubernetesContainers.PodSecuritySysctls";
                public const string PodSecuritySupplementalGroups = "Octopus.Action.KubernetesContainers.PodSecuritySupplementalGroups";

                /// <summary>
                /// The member is CustomResources but the value ends in CustomResourceYaml, which is
                /// why the alias of that name below resolves here.
                /// </summary>
                public const string CustomResources = "Octopus.Action.KubernetesContainers.CustomResourceYaml";
                public const string CustomResourcesFileName = "Octopus.Action.KubernetesContainers.CustomResourceYamlFileName";

                /// <summary>
                /// Puts the given key between brackets without escaping it, so app.json gives
                /// Octopus.Action.KubernetesContainers.ConfigMapData[app.json].FileName. A null key
                /// interpolates as empty and gives ConfigMapData[].FileName, and a key that holds
                /// brackets is copied unchanged.
                /// </summary>
                public static string ConfigMapDataFileName(string key)
                {
                    return $"Octopus.Action.KubernetesContainers.ConfigMapData[{key}].FileName";
                }
                /// <summary>
                /// Follows the config map pattern but under SecretData, so the same key gives a
                /// different name, for example SecretData[app.json].FileName.
                /// </summary>
                public static string SecretDataFileName(string key)
                {
                    return $"Octopus.Action.KubernetesContainers.SecretData[{key}].FileName";
                }

                // The names the containers step reads these keys by.
                public const string Containers = DeploymentContainers;
                /// <summary>
                /// Each alias is a const bound to an earlier constant, so it always equals that
                /// string and changes whenever its target is edited.
                /// </summary>
                public const string CustomResourceYaml = CustomResources;
                public const string CustomResourceYamlFileName = CustomResourcesFileName;
                public const string KubernetesConfigMapEnabled = ConfigMapEnabled;
                public const string KubernetesSecretEnabled = SecretEnabled;
                public const string NodeAffinity = NodeAffinitySettings;
                public const string PodAffinity = PodAffinitySettings;
                public const string PodAntiAffinity = PodAntiAffinitySettings;
            }
            
            /// <summary>
            /// The step type name follows the Octopus. plus name form, while the release name key
            /// uses the Octopus.Action.Helm. prefix.
            /// </summary>
            public static class Helm
            {
                public const string ActionName = "Octopus.HelmChartUpgrade";
                public const string ReleaseName = "Octopus.Action.Helm.ReleaseName";
            }
        }
    }
}
