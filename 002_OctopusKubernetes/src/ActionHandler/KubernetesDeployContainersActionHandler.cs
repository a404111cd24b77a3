/*
 * Turns a Kubernetes step's variables into Kubernetes resource objects and hands them, as YAML
 * data files and variables, to a Calamari script run. Execute first rejects targets that are not
 * Kubernetes. It then builds the deployment, and builds the service, ingress, secrets and custom
 * resources only when their features are enabled, before passing everything to RunCommand.
 * RunCommand assembles a single command from them. The names and labels for the deployment, config
 * map and secret come from shared helpers, so resource labels, selectors and the script's
 * computed-name variables agree. The deployment name depends on whether a blue/green style is in
 * effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Newtonsoft.Json;
using Octopus.Extensibility.Actions;
using Octopus.Extensibility.Actions.ActionHandlers;
using Octopus.Extensibility.Actions.CommandBuilders;
using Octopus.Extensibility.Actions.Variables;
using Octopus.Kubernetes.Resources;
using Octopus.Kubernetes.Resources.CustomResource;
using Octopus.Kubernetes.Resources.Deployment;
using Octopus.Kubernetes.Resources.Ingress;
using Octopus.Kubernetes.Resources.Service;
using Octopus.Server.Extensibility.HostServices.Infrastructure;
using Octopus.CoreUtilities.Extensions;
using KubernetesVariables = Octopus.Kubernetes.KubernetesSpecialVariables.Action.Kubernetes;

namespace Octopus.Kubernetes.ActionHandler
{
    public class KubernetesDeployContainersActionHandler : KubernetesBaseActionHandler, IActionHandler
    {
        /// <summary>
        /// The default name templates are variable expressions that append the lower-cased
        /// deployment id to the configured name, giving each deployment its own suffix.
        /// </summary>
        const string DeploymentIdLower = "#{Octopus.Deployment.Id | ToLower}";
        const string DefaultDeploymentName = "#{" + KubernetesVariables.DeploymentName + "}-" + DeploymentIdLower;
        const string DefaultConfigMapName = "#{" + KubernetesVariables.ConfigMapName + "}-" + DeploymentIdLower;
        const string DefaultSecretName = "#{" + KubernetesVariables.SecretName + "}-" + DeploymentIdLower;
        /// <summary>
        /// This key is added to the labels of every labelled resource and is also the only selector
        /// label, which ties the service to the deployment's pods.
        /// </summary>
        const string DeploymentNameLabelKey = "Octopus.Kubernetes.DeploymentName";

        public string Id => "Octopus.KubernetesDeployContainers";
        public string Name => "Deploy Kubernetes containers";
        public string Description => "Deploys containers to a Kubernetes cluster";

        public bool ShowInStepTemplatePickerUI => true;
        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;
        public bool CanRunOnDeploymentTarget => false;

        public IActionHandlerResult Execute(IActionHanderContext context)
        {
            // SelectValueOr yields false when no target type is present, so a missing type fails
            // the same way as a non-Kubernetes type.
            if (!context.DeploymentTargetType.SelectValueOr(d => DeploymentTargetType.Kubernetes.Equals(d), false))
                throw new KnownDeploymentFailureException($"The machine {context.DeploymentTargetName.SomeOr("<unknown>")} will not be deployed to because it is not an {DeploymentTargetType.Kubernetes.Name} target.");

            // Replicas falls back to "1"; the other settings pass through as raw strings. Labels
            // carry the base labels plus the deployment name, while matchLabels carries only the
            // deployment name.
            var deployment = Resources.Deployment.Deployment.BuildDeployment(
                deploymentName: GetDeploymentName(context),
                replicas: context.Variables.Get(KubernetesVariables.Replicas, "1"),
                paused: context.Variables.Get(KubernetesVariables.DeploymentPaused),
                progressDeadlineSeconds: context.Variables.Get(KubernetesVariables.ProgressDeadlineSeconds),
                terminationGracePeriodSeconds: context.Variables.Get(KubernetesVariables.TerminationGracePeriodSeconds),
                deploymentStyle: context.Variables.Get(KubernetesVariables.DeploymentStyle),
                maxSurge: context.Variables.Get(KubernetesVariables.MaxSurge),
                maxUnavailable: context.Variables.Get(KubernetesVariables.MaxUnavailable),
                containers: context.Variables.Get(KubernetesVariables.Containers),
                volumes: context.Variables.Get(KubernetesVariables.CombinedVolumes),
                fsGroup: context.Variables.Get(KubernetesVariables.PodSecurityFsGroup),
                runAsGroup: context.Variables.Get(KubernetesVariables.PodSecurityRunAsGroup),
                runAsUser: context.Variables.Get(KubernetesVariables.PodSecurityRunAsUser),
                runAsNonRoot: context.Variables.Get(KubernetesVariables.PodSecurityRunAsNonRoot),
                seLinuxLevel: context.Variables.Get(KubernetesVariables.PodSecuritySeLinuxLevel),
                seLinuxRole: context.Variables.Get(KubernetesVariables.PodSecuritySeLinuxRole),
                seLinuxType: context.Variables.Get(KubernetesVariables.PodSecuritySeLinuxType),
                seLinuxUser: context.Variables.Get(KubernetesVariables.PodSecuritySeLinuxUser),
                supplementalGroups: context.Variables.Get(KubernetesVariables.PodSecuritySupplementalGroups),
                sysctls: context.Variables.Get(KubernetesVariables.PodSecuritySysctls),
                deploymentAnnotations: context.Variables.Get(KubernetesVariables.DeploymentAnnotations),
                podAnnotations: context.Variables.Get(KubernetesVariables.PodAnnotations),
                podAffinity: context.Variables.Get(KubernetesVariables.PodAffinity),
                podAntiAffinity: context.Variables.Get(KubernetesVariables.PodAntiAffinity),
                nodeAffinity: context.Variables.Get(KubernetesVariables.NodeAffinity),
                labels: GetLabels(context),
                matchLabels: GetSelectorLabels(context)
            );

            // When the service feature is off this is null, and RunCommand then writes no service
            // file. Its selector is the same dictionary shape as the deployment's matchLabels, so
            // it targets the same pods.
            var service = FeatureEnabled(context, KnownVariables.Features.KubernetesService) ? Resources.Service.Service.BuildService(
                serviceName: context.Variables.Get(KubernetesVariables.ServiceName),
                serviceAnnotations: context.Variables.Get(KubernetesVariables.LoadBalancerAnnotations),
                ports: context.Variables.Get(KubernetesVariables.ServicePorts),
                type: context.Variables.Get(KubernetesVariables.ServiceType),
                clusterIp: context.Variables.Get(KubernetesVariables.ServiceClusterIp),
                loadBalancerIp: context.Variables.Get(KubernetesVariables.ServiceLoadBalancerIp),
                labels: GetLabels(context),
                selector: GetSelectorLabels(context)) : default;

            var ingressEnabled = FeatureEnabled(context, KnownVariables.Features.KubernetesIngress);
            // The ingress is built with no default port or service, and every rule is then pointed
            // at the configured service name. If BuildIngress returns null, the null-conditional
            // call leaves ingress null.
            var ingress = ingressEnabled ? Resources.Ingress.Ingress.BuildIngress(
                ingressName: context.Variables.Get(KubernetesVariables.IngressName),
                ingressRules: context.Variables.Get(KubernetesVariables.IngressRules),
                ingressTls: context.Variables.Get(KubernetesVariables.IngressTlsCertificates),
                defaultPort: null, defaultServiceName: null,
                labels: GetLabels(context),
                ingressAnnotations: context.Variables.Get(KubernetesVariables.IngressAnnotations))?.SetAllRulesToServiceName(context.Variables.Get(KubernetesVariables.ServiceName)) : default;

            // With ingress disabled this is an empty sequence, so the later Concat still works.
            var ingressTlsCertificateSecrets = ingressEnabled ? KubernetesDeployIngressActionHandler.BuildIngressTlsCertificateSecrets(context, ingress) : Enumerable.Empty<Secret>();
            // Config map values are stored as a raw JSON dictionary and deserialized with the
            // variables available.
            var configMapData = context.Variables.GetRaw(KubernetesVariables.ConfigMapValues).DeserializeJsonDictionary(context.Variables);
            // Feed credentials are keyed by the container names as entered, so they are read
            // before the containers are populated, which rewrites the names.
            var feedSecrets = BuildFeedSecrets(context, deployment).ToList();
            // Skipped when the deployment is null.
            deployment?.PopulateContainersFromPackages(context.Variables);
            // Only built when the secret feature is on; its data comes from a raw JSON dictionary,
            // like the config map values.
            var secret = FeatureEnabled(context, KnownVariables.Features.KubernetesSecret) ? Secret.BuildGenericSecret(
                secretName: context.Variables.Get(KubernetesVariables.SecretName),
                data: context.Variables.GetRaw(KubernetesVariables.SecretValues).DeserializeJsonDictionary(context.Variables)) : default;

            // Custom resources get the labels and a "-" plus lower-cased deployment id suffix.
            // ToList materializes them once, because RunCommand enumerates them twice.
            var customResources = FeatureEnabled(context, KnownVariables.Features.KubernetesCustomResource) ? CustomResource.BuildCustomResource(context.Variables.Get(KubernetesVariables.CustomResourceYaml), GetLabels(context), "-" + context.Variables.Get(KnownVariables.Deployment.Id).ToLower()).ToList() : default;
            // Feed pull secrets come first, then the ingress TLS secrets, in one list.
            return RunCommand(context, feedSecrets.Concat(ingressTlsCertificateSecrets).ToList(), service, ingress, deployment, configMapData, secret, customResources);
        }

        /// <summary>
        /// Any resource argument may be null; only the ones present become data files.
        /// </summary>
        IActionHandlerResult RunCommand(IActionHanderContext context, ICollection<Secret> secrets, Service? service, Resources.Ingress.Ingress? ingress, Resources.Deployment.Deployment? deployment,
            IDictionary<string, string>? configMapData, Secret? secret, IList<IDictionary<object, object>>? customResources)
        {
            // The computed names and labels are taken from the same helpers as the resources, so
            // the script refers to exactly the names written into the YAML. Substitution is
            // enabled for all .yml files so variable expressions inside the data files are
            // replaced.
            var commandBuilder = context.RunCalamariCommand(GetCalamariFlavour(context), KnownCalamariCommands.RunScript)
                .WithVariable(KubernetesVariables.ComputedDeploymentName, GetDeploymentName(context))
                .WithVariable(KubernetesVariables.ComputedConfigMapName, GetConfigMapName(context))
                .WithVariable(KubernetesVariables.ComputedSecretName, GetSecretName(context))
                .WithVariable(KubernetesVariables.ComputedLabels, JsonConvert.SerializeObject(GetLabels(context)))
                .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.PowerShell), LoadScript("KubernetesDeployment.ps1"))
                .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.Bash), LoadScript("KubernetesDeployment.sh"))
                .WithVariable(KnownVariables.Action.SubstituteInFiles.Enabled, true)
                .WithVariable(KnownVariables.Action.SubstituteInFiles.Targets, "**/*.yml")
                .WithVariable(KubernetesVariables.CustomResourceYamlFileName, CustomResourceFileName)
                .WithVariable(KubernetesVariables.KubernetesConfigMapEnabled,
                    FeatureEnabled(context, KnownVariables.Features.KubernetesConfigMap))
                .WithVariable(KubernetesVariables.KubernetesSecretEnabled,
                    FeatureEnabled(context, KnownVariables.Features.KubernetesSecret))
                .WithKubernetesTools(context)
                .WithKubernetesArguments(context);

            // Each resource is serialized with a fresh serializer and written without a byte-order
            // mark.
            if (deployment != null)
            {
                commandBuilder.WithDataFileNoBom(GenerateSerializer().Serialize(deployment), DeploymentFileName);
            }

            if (service != null)
            {
                commandBuilder.WithDataFileNoBom(GenerateSerializer().Serialize(service), ServiceFileName);
            }

            if (ingress != null)
            {
                commandBuilder.WithDataFileNoBom(GenerateSerializer().Serialize(ingress), IngressFileName);
            }

            // Called even when configMapData is null.
            BuildConfigMapDataFiles(configMapData, commandBuilder);

            BuildSecretsFile(secrets, commandBuilder);

            if (secret != null)
            {
                BuildSecretDataFiles(secret.Data, commandBuilder);

                // Each secret entry is also passed as a variable keyed by its data key, with the
                // third argument set to true.
                secret.Data?.ForEach(secretValue =>
                    commandBuilder.WithVariable(secretValue.Key, secretValue.Value, true));
            }

            // ToArray ensures the list is enumerated once for serializing and writing.
            if (customResources != null)
            {
                // Every custom resource is written under the same CustomResourceFileName. The script
                // reads them through that name and the names list passed below.
                customResources.ToArray()
                    .Map(BuildYaml)
                    .Map(yaml => commandBuilder.WithDataFileNoBom(yaml, CustomResourceFileName));
            }

            // Set whether or not custom resources were built, so the script always receives this
            // variable.
            commandBuilder.WithVariable(KubernetesVariables.CustomResourceNames, GetCustomResourceNames(customResources));

            return commandBuilder.Execute();
        }

        /// <summary>
        /// This iterator is lazy: variables are read only when it is enumerated, which is why the
        /// caller forces it with ToList before the containers are renamed. It yields one Docker
        /// registry secret per distinct feed among the regular and init containers.
        /// </summary>
        IEnumerable<Secret> BuildFeedSecrets(IActionHanderContext context, Resources.Deployment.Deployment? deployment)
        {
            var variables = context.Variables;
            var feedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Union merges init containers with regular containers and drops duplicates. A null
            // deployment or missing spec gives an empty sequence.
            var containers = deployment?.Spec?.Template?.Spec?.Containers?.Union(deployment.Spec?.Template?.Spec?.InitContainers ?? Enumerable.Empty<Container>()) ?? Enumerable.Empty<Container>();
            foreach (var container in containers)
            {
                var feedId = variables.Get(KnownVariables.Action.Packages.FeedId(container.Name));
                var userName = variables.Get(KnownVariables.Action.Packages.FeedUserName(container.Name));
                // Because of short-circuiting, a container without a user name never records its
                // feed id, so a later container on the same feed with credentials still produces
                // the secret. Feed ids compare case-insensitively, so "Feeds-1" and "feeds-1"
                // yield one secret.
                if (string.IsNullOrEmpty(userName) || !feedIds.Add(feedId))
                {
                    continue;
                }

                var registry = variables.Get(KnownVariables.Action.Packages.Registry(container.Name));
                var password = variables.Get(KnownVariables.Action.Packages.FeedPassword(container.Name));
                
                // The secret name comes from the feed id, so containers sharing a feed share one
                // pull secret.
                yield return Secret.BuildDockerSecret(registry, userName, password, KubernetesUtils.ConvertFeedIdToSecretName(feedId));
            }
        }

        /// <summary>
        /// The base labels are copied into a new dictionary before the deployment-name label is
        /// added. The initializer uses Add, so it throws if the base labels already contain that
        /// key.
        /// </summary>
        protected override Dictionary<string, string> GetLabels(IActionHanderContext context)
        {
            return new Dictionary<string, string>(base.GetLabels(context))
            {
                { DeploymentNameLabelKey, GetDeploymentName(context) }
            };
        }

        /// <summary>
        /// A selector of only this label matches the pods of this deployment name and nothing
        /// broader.
        /// </summary>
        static Dictionary<string, string> GetSelectorLabels(IActionHanderContext context)
        {
            return new Dictionary<string, string> { { DeploymentNameLabelKey, GetDeploymentName(context) } };
        }

        /// <summary>
        /// A configured template replaces the default name, which is the config map name suffixed
        /// with the deployment id.
        /// </summary>
        static string GetConfigMapName(IActionHanderContext context)
        {
            return context.Variables.Get(KubernetesVariables.ConfigMapNameTemplate, DefaultConfigMapName);
        }

        static string GetSecretName(IActionHanderContext context)
        {
            return context.Variables.Get(KubernetesVariables.SecretNameTemplate, DefaultSecretName);
        }

        /// <summary>
        /// In blue/green mode the name comes from the template, and by default it gains the
        /// deployment id, so each deployment creates a new Deployment. Otherwise the configured
        /// name is used unchanged.
        /// </summary>
        static string GetDeploymentName(IActionHanderContext context)
        {
            if (DoingBlueGreen(context))
            {
                return context.Variables.Get(KubernetesVariables.DeploymentNameTemplate, DefaultDeploymentName);
            }

            return context.Variables.Get(KubernetesVariables.DeploymentName);
        }

        /// <summary>
        /// The style match is case-sensitive, and pausing disables blue/green. For example,
        /// "BlueGreen" with paused "True" returns false, while paused "false" or empty returns
        /// true.
        /// </summary>
        static bool DoingBlueGreen(IActionHanderContext context)
        {
            return context.Variables.Get(KubernetesVariables.DeploymentStyle) == "BlueGreen" &&
                "true".Equals(context.Variables.Get(KubernetesVariables.DeploymentPaused), StringComparison.InvariantCultureIgnoreCase) == false;
        }
    }
}
