/*
 * Checks the resource definitions attached to a Kubernetes deployment action and reports problems
 * through the validation context. Validate runs one validator for each resource kind: deployment,
 * config maps, secrets, service and ingress. Each validator builds a chain on the context that
 * starts with ValidateIf and continues with AndAlso. Every link pairs a lambda with a message, and
 * the lambda returns true when the problem is present. The conditions are lambdas, so each one
 * re-reads the resource from context.Action when it runs rather than using a value captured up
 * front. ValidateCommonFieldsOnContainer is the only shared helper defined here, and it serves
 * both init containers and containers.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Octopus.Extensibility.Actions.ActionHandlers.Validation;
using Octopus.Kubernetes.Resources.Convert;
using Octopus.Kubernetes.Resources.Deployment;
using Octopus.Kubernetes.Resources.Ingress;
using Octopus.Kubernetes.Resources.Service;
using YamlDotNet.Core;

namespace Octopus.Kubernetes
{
    internal partial class KubernetesValidation : IDeploymentActionValidator
    {
        /// <summary>
        /// Entry point of the validator interface. It receives the context whose Action supplies
        /// every resource, and the context also collects the messages that the checks yield.
        /// </summary>
        public void Validate(DeploymentActionValidationContext context)
        {
            // The five validators share nothing but the context, so their order only fixes the
            // order in which they run. The ingress checks read the deployment and service
            // themselves rather than relying on these calls.
            ValidateDeployment(context);
            // Config maps and secrets are validated as collections, while the deployment, service
            // and ingress are each a single resource.
            ValidateConfigMaps(context);
            // Secrets use the same three-link pattern as config maps: the collection must be
            // present, and every entry needs a name and a namespace.
            ValidateSecrets(context);
            // This runs on every call, so an action without a service makes the first service
            // condition hold even when no ingress asks for one.
            ValidateService(context);
            // Ingress comes last, and its conditions call Deployment() and Service() afresh, so
            // they do not depend on the earlier validators having passed.
            ValidateIngress(context);
        }

        /// <summary>
        /// Besides its own fields, the ingress demands a deployment and a named service. A missing
        /// or nameless service therefore satisfies conditions here as well as the matching ones in
        /// ValidateService.
        /// </summary>
        private static void ValidateIngress(DeploymentActionValidationContext context)
        {
            // The Ingress() null check must stay at the head of the chain, because the next links
            // read Ingress().Name and Ingress().Namespace with no null guard. The rule links use
            // ?. down to Rules and compare the result with true, so a missing Definition or Spec
            // gives null, null == true is false, and nothing is flagged. A path whose Backend is
            // null trips the backend condition, and because Backend?.ServicePort is then null too,
            // it trips the service-port condition as well. Example: one rule whose paths have a
            // backend set but a null ServicePort fails only the port link.
            context.ValidateIf(() => context.Action.Ingress() is null,
                "Ingress resource definition was empty")
                  .AndAlso(() => context.Action.Ingress().Name is null, 
                "Ingress name is required")
                .AndAlso(() => context.Action.Ingress().Namespace is null,
                    "Ingress Namespace is required")
                  .AndAlso(() => context.Action.Deployment() is null,
                      "You can't declare an ingress without defining a deployment")
                  .AndAlso(() => context.Action.Service() is null,
                      "You can't declare an ingress without defining a service")
                  .AndAlso(() => context.Action.Service()?.Name is null,
                "Services name is required")
                  .AndAlso(() => context.Action.Ingress().Definition?.Spec?.Rules != null && 
                                 context.Action.Ingress().Definition?.Spec?.Rules.Any(r => r?.Http?.Paths?.Any(p => p.Backend == null) == true) == true,
                      "Backend is required for ingress")
                  .AndAlso(() => context.Action.Ingress().Definition?.Spec?.Rules != null && 
                                 context.Action.Ingress().Definition?.Spec?.Rules.Any(r => r?.Http?.Paths?.Any(p => p.Backend?.ServicePort == null) == true) == true,
                      "Service port is required to create ingress routes");
        }

        /// <summary>
        /// Requires the service to have a name and a namespace, and every declared port to carry
        /// both Port and TargetPort.
        /// </summary>
        private static void ValidateService(DeploymentActionValidationContext context)
        {
            // Service() is checked for null first, since the Name and Namespace links dereference
            // it directly. The port links end in ?.Any(...) == true, so a missing Definition, Spec
            // or Ports list gives null and passes. Only a present list with an entry lacking Port
            // or TargetPort is flagged. Example: Ports [{Port 80, TargetPort 8080}, {Port 443,
            // TargetPort null}] passes the first port link and fails the second.
            context.ValidateIf(() => context.Action.Service() is null,
                "Service resource definition was empty")
                  .AndAlso(() => context.Action.Service().Name is null,
                      "Service name is required")
                  .AndAlso(() => context.Action.Service().Namespace is null,
                    "Service Namespace is required")
                  .AndAlso(() => context.Action.Service().Definition?.Spec?.Ports?.Any(p => p.Port == null) == true,
                      "Port is required for service")
                  .AndAlso(() => context.Action.Service().Definition?.Spec?.Ports?.Any(p => p.TargetPort == null) == true,
                      "Target Port is required for service");
        }

        /// <summary>
        /// Most sections are optional: a condition fires only when a section is present and holds a
        /// bad entry. The absence of MatchLabels, template labels, Template.Spec or a container's
        /// Ports list is itself flagged, though. A non-blank EmptyDir SizeLimit must match the
        /// regex, which accepts digits with an optional decimal part and at most one suffix from
        /// the listed set, or the literal null. For example, 128Mi, 1.2Gi, 368k, 1.5 and null
        /// match, while .5Gi fails for lack of a leading digit and 128mi fails on letter case.
        /// </summary>
        private static void ValidateDeployment(DeploymentActionValidationContext context)
        {
            // Order matters in this chain. The Deployment() null check guards links that read
            // Definition on it directly. The Template.Spec null check comes before links that read
            // Spec.InitContainers and Spec.Containers with no ?. after Spec. The null-entry checks
            // on volume mounts come before the links that read vm.Name and vm.MountPath directly.
            // Conditions written as x?.Any(...) == true treat a missing section as valid. Only a
            // negative TolerationSeconds is flagged, so 0 passes. MaxSurge and MaxUnavailable go
            // to the same helper with different flag pairs: (false, false) and (true, true).
            context.ValidateIf(() => context.Action.Deployment() is null,
                    "Deployment resource definition was empty")
                .AndAlso(() => context.Action.Deployment().Name is null,
                    "Deployment name is required")
                .AndAlso(() => context.Action.Deployment().Namespace is null,
                    "Deployment namespace is required")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Selector?.MatchLabels == null ||
                               context.Action.Deployment().Definition?.Spec?.Selector?.MatchLabels.Any(l => l.Value is null) == true ||
                               context.Action.Deployment().Definition?.Spec?.Selector?.MatchLabels.Any(l => l.Key is null) == true,
                    "Please ensure you don't have any empty values in your match labels section")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Selector?.MatchExpressions != null &&
                               context.Action.Deployment().Definition.Spec.Selector.MatchExpressions.Any(l => !KeyValidationHelper.LabelSelectorIsValid(l)),
                    "Your Spec.Selector.MatchExpressions section is not valid. Please ensure that you have filled in all the required values correctly")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Metadata?.Labels == null ||
                               context.Action.Deployment().Definition?.Spec?.Template?.Metadata?.Labels.Any(l => l.Value is null) == true ||
                               context.Action.Deployment().Definition?.Spec?.Template?.Metadata?.Labels.Any(l => l.Key is null) == true,
                    "Please ensure you don't have any empty values in your template labels section")
                
                              .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Strategy?.RollingUpdate != null &&
                                                              !ParameterValidationHelper.ValueIsValidIntOrPercent(context.Action.Deployment().Definition?.Spec?.Strategy?.RollingUpdate?.MaxSurge, false, false),
                                           "Please ensure the Max Surge parameter is either: an int, a percentage value between 0% (eg. '0%') and 100% (eg. '100%'), or correctly configured as the word 'null'")
                              .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Strategy?.RollingUpdate != null &&
                                                              !ParameterValidationHelper.ValueIsValidIntOrPercent(context.Action.Deployment().Definition?.Spec?.Strategy?.RollingUpdate?.MaxUnavailable, true, true),
                                           "Please ensure the Max Unavailable parameter is either: an int, a percentage value between 0% (eg. '0%') and 100% (eg. '100%'), or correctly configured as the word 'null'")

                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec == null,
                "Your deployment should be configured with a template spec")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec.InitContainers != null &&
                               context.Action.Deployment().Definition?.Spec?.Template?.Spec.InitContainers.Any(ic => ic == null) == true,
                "Your deployment should have all of its init containers filled out with sensible values")
                 .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec.InitContainers != null &&
                                context.Action.Deployment().Definition?.Spec?.Template?.Spec.InitContainers.Any(ic => ValidateCommonFieldsOnContainer(ic)) == true,
                    "Some fields were not formatted correctly and may be missing")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec.Containers != null &&
                               context.Action.Deployment().Definition?.Spec?.Template?.Spec.Containers.Any(ic => ic == null) == true,
                "Your deployment should have all of its containers filled out with sensible values")
                  .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec.Containers != null &&
                                 context.Action.Deployment().Definition?.Spec?.Template?.Spec.Containers.Any(ic => ValidateCommonFieldsOnContainer(ic)) == true,
                      "Some fields were not formatted correctly and may be missing")

                 .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec.Containers != null &&
                                context.Action.Deployment().Definition?.Spec?.Template?.Spec.Containers.Any(c => c?.Ports is null) == true,
                     "Container Ports section should be filled out. Eg. the first declared port, typically 80")
                 .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec.Containers != null &&
                                context.Action.Deployment().Definition?.Spec?.Template?.Spec.Containers.Any(c => c?.Ports != null && c.Ports.Any(p => p == null)) == true,
                     "Port listing can't be empty or null if you have specified at least one port")
                 .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec.Containers != null &&
                                context.Action.Deployment().Definition?.Spec?.Template?.Spec.Containers.Any(c => c?.Ports != null && c.Ports.Any(p => p?.ContainerPortValue == null)) == true,
                     "When specifying ports, you need to at least have a container port definition under one of your declared ports")

                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec.InitContainers?.Any(c => c?.VolumeMounts != null && c.VolumeMounts.Any(vm => vm == null)) == true,
                    "Your VolumeMounts Section should not be Empty if you have the section configured. This regards the volume mounts on the Init Containers")
                 .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec.InitContainers?.Any(c => c?.VolumeMounts != null && 
                                                                                                                       c.VolumeMounts.Any(vm => string.IsNullOrWhiteSpace(vm.Name) ||
                                                                                                                                                string.IsNullOrWhiteSpace(vm.MountPath))) == true,
                     "Your VolumeMounts Section should not be Empty if you have the section configured and Name / Mount path should be configured appropriately on the Init Containers")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec.Containers?.Any(c => c?.VolumeMounts != null && c.VolumeMounts.Any(vm => vm == null)) == true,
                    "Your VolumeMounts Section should not be Empty if you have the section configured. This regards the volume mounts on all containers")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec.Containers?.Any(c => c?.VolumeMounts != null && 
                                                                                                                  c.VolumeMounts.Any(vm => string.IsNullOrWhiteSpace(vm.Name) ||
                                                                                                                                           string.IsNullOrWhiteSpace(vm.MountPath))) == true,
                    "Your VolumeMounts Section should not be Empty if you have the section configured and Name / Mount path should be configured appropriately on all containers")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec.VolumeDefinitions()?.Any(c => string.IsNullOrWhiteSpace(c.Name)) == true,
                    "Your Volume Section should not be Empty if you have the section configured. You must provide a name for any volumes you declare")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec.VolumeDefinitions()?.Any(c => c.DownwardAPI != null &&
                                                                                                               c.DownwardAPI.Items != null &&
                                                                                                               c.DownwardAPI.Items.Any(di => string.IsNullOrWhiteSpace(di.Path))) == true,
                    "Your DownwardAPI parameters should not be Empty if you have the volume configured. You must provide a path for any objects or resource fields you have declared")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec.VolumeDefinitions()?.Any(c => c.EmptyDir != null &&
                                                                                                              !string.IsNullOrWhiteSpace(c.EmptyDir.SizeLimit) &&
                                                                                                              !Regex.IsMatch(c.EmptyDir.SizeLimit, @"^(?:\d+(?:\.\d+)?(Ei|Pi|Ti|Gi|Mi|Ki|k|M|G|T|P|E)?|null)$")) == true,
                    "EmptyDir SizeLimit needs to be of a certain format. Either 'null', or any of the following suffixes with a whole number, or a decimal value (eg. 128Mi, 1.2Gi, 20.2Ki, 368k, 512P, 1Ei, null")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec.VolumeDefinitions()?.Any(c => c.ConfigMap != null &&
                                                                                                               c.ConfigMap.Items != null &&
                                                                                                               c.ConfigMap.Items.Any(i => string.IsNullOrWhiteSpace(i.Path) ||
                                                                                                                                          string.IsNullOrWhiteSpace(i.Key))) == true,
                    "Your ConfigMap Items Keys and Paths should not be empty if you have the volume configured. You must provide keys as references to the keys in your ConfigMap, as well as the path to mount the volume against")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec.VolumeDefinitions()?.Any(c => c.Secret != null &&
                                                                                                              c.Secret.Items != null &&
                                                                                                              c.Secret.Items.Any(i => string.IsNullOrWhiteSpace(i.Path) ||
                                                                                                                                      string.IsNullOrWhiteSpace(i.Key))) == true,
                    "Your Secret Items Keys and Paths should not be empty if you have the volume configured. You must provide keys as references to the keys in your Secret, as well as the path to mount the volume against")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec?.ImagePullSecrets != null &&
                               context.Action.Deployment().Definition.Spec.Template.Spec.ImagePullSecrets.Any(i => string.IsNullOrWhiteSpace(i.Name)),
                    "Your Image Pull Secrets Section should not be Empty if you have the section configured with values")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec?.Tolerations() != null &&
                               context.Action.Deployment().Definition.Spec.Template.Spec.Tolerations().Any(t => t.TolerationSeconds < 0),
                    "Toleration Seconds must must be a positive integer")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec?.Affinity?.PodAffinity?.RequiredDuringSchedulingIgnoredDuringExecution != null &&
                               context.Action.Deployment().Definition.Spec.Template.Spec.Affinity.PodAffinity.RequiredDuringSchedulingIgnoredDuringExecution.Any(
                                         r => r?.LabelSelector?.MatchExpressions != null &&
                                         r.LabelSelector.MatchExpressions.Any(l => !KeyValidationHelper.LabelSelectorIsValid(l))),
                     "Your Pod Affinity's label selectors are not valid. Please ensure that they are filled out correctly and that any values filled out don't fall foul of the label syntax rules")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec?.Affinity?.PodAffinity?.RequiredDuringSchedulingIgnoredDuringExecution != null &&
                               context.Action.Deployment().Definition.Spec.Template.Spec.Affinity.PodAffinity.RequiredDuringSchedulingIgnoredDuringExecution.Any(
                                         r => !KeyValidationHelper.TopologyKeyIsValid(r.TopologyKey)),
                    "Your topology keys were not valid. Please ensure that they are filled in in the correct section on the Kubernetes step and that they fall within the label syntax rules if required")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec?.Affinity?.PodAffinity?.RequiredDuringSchedulingIgnoredDuringExecution != null &&
                               context.Action.Deployment().Definition.Spec.Template.Spec.Affinity.PodAffinity.RequiredDuringSchedulingIgnoredDuringExecution.Any(
                                         r => r?.LabelSelector?.MatchLabels != null &&
                                         r.LabelSelector.MatchLabels.Any(l => !KeyValidationHelper.ValidateTuple(l))),
                    "Your Pod Affinity's label selectors must be of a valid syntax")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec?.Affinity?.PodAffinity?.PreferredDuringSchedulingIgnoredDuringExecution != null &&
                               context.Action.Deployment().Definition.Spec.Template.Spec.Affinity.PodAffinity.PreferredDuringSchedulingIgnoredDuringExecution.Any(
                                         r => r?.PodAffinityTerm?.LabelSelector?.MatchExpressions != null &&
                                         r.PodAffinityTerm.LabelSelector.MatchExpressions.Any(l => !KeyValidationHelper.LabelSelectorIsValid(l))),
                    "Your Weighted Pod Affinity's label selectors are not valid. Please ensure that they are filled out correctly and that any values filled out don't fall foul of the label syntax rules")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec?.Affinity?.PodAffinity?.PreferredDuringSchedulingIgnoredDuringExecution != null &&
                               context.Action.Deployment().Definition.Spec.Template.Spec.Affinity.PodAffinity.PreferredDuringSchedulingIgnoredDuringExecution.Any(
                                         r => !KeyValidationHelper.TopologyKeyIsValid(r.PodAffinityTerm?.TopologyKey)),
                    "Your Weighted Pod Affinity's topology keys are not valid. Please ensure that they are filled out correctly and that any values filled out don't fall foul of the label syntax rules")

                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec?.Affinity?.PodAffinity?.PreferredDuringSchedulingIgnoredDuringExecution != null &&
                               context.Action.Deployment().Definition.Spec.Template.Spec.Affinity.PodAffinity.PreferredDuringSchedulingIgnoredDuringExecution.Any(
                                         r => r?.PodAffinityTerm?.LabelSelector?.MatchLabels != null &&
                                         r.PodAffinityTerm.LabelSelector.MatchLabels.Any(l => !KeyValidationHelper.ValidateTuple(l))),
                    "Your Weighted Pod Affinity's match labels are not valid. Please ensure that they are filled out correctly and that any values filled out don't fall foul of the label syntax rules")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec?.Affinity?.PodAntiAffinity?.RequiredDuringSchedulingIgnoredDuringExecution != null &&
                               context.Action.Deployment().Definition.Spec.Template.Spec.Affinity.PodAntiAffinity.RequiredDuringSchedulingIgnoredDuringExecution.Any(
                                         r => r?.LabelSelector?.MatchExpressions != null &&
                                         r.LabelSelector.MatchExpressions.Any(l => !KeyValidationHelper.LabelSelectorIsValid(l))),
                    "Your Pod Anti Affinity's label selectors are not valid. Please ensure that they are filled out correctly and that any values filled out don't fall foul of the label syntax rules")
                 .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec?.Affinity?.PodAntiAffinity?.RequiredDuringSchedulingIgnoredDuringExecution != null &&
                                context.Action.Deployment().Definition.Spec.Template.Spec.Affinity.PodAntiAffinity.RequiredDuringSchedulingIgnoredDuringExecution.Any(
                                         r => r?.LabelSelector?.MatchLabels != null &&
                                         r.LabelSelector.MatchLabels.Any(l => !KeyValidationHelper.ValidateTuple(l))),
                    "Your Pod Anti Affinity's label selectors must be of a valid syntax")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec?.Affinity?.PodAntiAffinity?.RequiredDuringSchedulingIgnoredDuringExecution != null &&
                               context.Action.Deployment().Definition.Spec.Template.Spec.Affinity.PodAntiAffinity.RequiredDuringSchedulingIgnoredDuringExecution.Any(
                                         r => !KeyValidationHelper.TopologyKeyIsValid(r.TopologyKey)),
                    "Your topology keys were not valid. Please ensure that they are filled in in the correct section on the Kubernetes step and that they fall within the label syntax rules if required")
                 .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec?.Affinity?.PodAntiAffinity?.PreferredDuringSchedulingIgnoredDuringExecution != null &&
                                context.Action.Deployment().Definition.Spec.Template.Spec.Affinity.PodAntiAffinity.PreferredDuringSchedulingIgnoredDuringExecution.Any(
                                         r => r?.PodAffinityTerm?.LabelSelector?.MatchExpressions != null &&
                                         r.PodAffinityTerm.LabelSelector.MatchExpressions.Any(l => !KeyValidationHelper.LabelSelectorIsValid(l))),
                    "Your Weighted Pod Anti Affinity's label selectors are not valid. Please ensure that they are filled out correctly and that any values filled out don't fall foul of the label syntax rules")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec?.Affinity?.PodAntiAffinity?.PreferredDuringSchedulingIgnoredDuringExecution != null &&
                               context.Action.Deployment().Definition.Spec.Template.Spec.Affinity.PodAntiAffinity.PreferredDuringSchedulingIgnoredDuringExecution.Any(
                                         r => r?.PodAffinityTerm?.LabelSelector?.MatchLabels != null &&
                                         r.PodAffinityTerm.LabelSelector.MatchLabels.Any(l => !KeyValidationHelper.ValidateTuple(l))),
                    "Your Weighted Pod Anti Affinity's label selectors are not valid. Please ensure that they are filled out correctly and that any values filled out don't fall foul of the label syntax rules")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec?.Affinity?.PodAntiAffinity?.PreferredDuringSchedulingIgnoredDuringExecution != null &&
                               context.Action.Deployment().Definition.Spec.Template.Spec.Affinity.PodAntiAffinity.PreferredDuringSchedulingIgnoredDuringExecution.Any(
                                         r => !KeyValidationHelper.TopologyKeyIsValid(r.PodAffinityTerm?.TopologyKey)),
                    "Your Weighted Pod Anti Affinity's topology keys are not valid. Please ensure that they are filled out correctly and that any values filled out don't fall foul of the label syntax rules")
                . AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec?.Affinity?.NodeAffinity?.RequiredDuringSchedulingIgnoredDuringExecution != null &&
                               context.Action.Deployment().Definition.Spec.Template.Spec.Affinity.NodeAffinity.RequiredDuringSchedulingIgnoredDuringExecution.NodeSelectorTerms != null &&
                               context.Action.Deployment().Definition.Spec.Template.Spec.Affinity.NodeAffinity.RequiredDuringSchedulingIgnoredDuringExecution.NodeSelectorTerms.Any(
                                nst => nst.MatchExpressions != null &&
                                       nst.MatchExpressions.Any( m => !KeyValidationHelper.ValueIsValidIntForNodeAffinity(m))),
                    "Your Required During Scheduling Ignored During Execution Node Affinity Match Expressions are not valid. Please ensure the operator is either Gt or Lt, and the value you have provided is a valid whole number")
                .AndAlso(() => context.Action.Deployment().Definition?.Spec?.Template?.Spec?.Affinity?.NodeAffinity?.PreferredDuringSchedulingIgnoredDuringExecution != null &&
                               context.Action.Deployment().Definition.Spec.Template.Spec.Affinity.NodeAffinity.PreferredDuringSchedulingIgnoredDuringExecution.Any(
                                         x => x?.Preference != null &&
                                              x.Preference.MatchExpressions != null &&
                                              x.Preference.MatchExpressions.Any(m => !KeyValidationHelper.ValueIsValidIntForNodeAffinity(m))),
                    "Your Preferred During Scheduling Ignored During Execution Node Affinity Match Expressions are not valid. Please ensure the operator is either Gt or Lt, and the value you have provided is a valid whole number");
        }

        /// <summary>
        /// Returns true when a probe setting is bad, which lets callers use it inside Any to flag a
        /// container. The same rules apply to init containers and to regular containers.
        /// </summary>
        private static bool ValidateCommonFieldsOnContainer(Container container)
        {
            // Each clause compares a probe field, converted by AsNumber, with zero, and any field
            // at or below zero makes the result true. The chain uses ?., so a null container or a
            // missing probe makes the left side null, and a lifted comparison with null is false,
            // so such containers are not flagged here. InitialDelaySeconds must exceed zero like
            // the rest, so a delay of 0 is flagged. Example: a readiness probe with PeriodSeconds
            // 10 and TimeoutSeconds 0 returns true, and the caller reports that some fields were
            // not formatted correctly.
            return container?.LivenessProbe?.InitialDelaySeconds.AsNumber() <= 0 ||
            container?.LivenessProbe?.TimeoutSeconds.AsNumber() <= 0 ||
            container?.LivenessProbe?.PeriodSeconds.AsNumber() <= 0 ||
            container?.LivenessProbe?.SuccessThreshold.AsNumber() <= 0 ||
            container?.LivenessProbe?.FailureThreshold.AsNumber() <= 0 ||
            container?.ReadinessProbe?.InitialDelaySeconds.AsNumber() <= 0 ||
            container?.ReadinessProbe?.TimeoutSeconds.AsNumber() <= 0 ||
            container?.ReadinessProbe?.PeriodSeconds.AsNumber() <= 0 ||
            container?.ReadinessProbe?.SuccessThreshold.AsNumber() <= 0 ||
            container?.ReadinessProbe?.FailureThreshold.AsNumber() <= 0;
        }
        
        /// <summary>
        /// Config maps arrive as a collection, and each entry must carry a name and a namespace.
        /// </summary>
        private static void ValidateConfigMaps(DeploymentActionValidationContext context)
        {
            // The null check covers only the collection itself. An empty collection is not null
            // and Any over it is false, so an action with no config maps passes every link. The
            // Name and Namespace links call Any directly on ConfigMaps(), relying on the first
            // link to rule out null. Example: two maps where the second has a null Namespace fail
            // only the namespace link.
            context.ValidateIf(() => context.Action.ConfigMaps() is null,
                    "Config Map resource definition was empty")
                .AndAlso(() => context.Action.ConfigMaps().Any(c => c.Name is null),
                    "ConfigMap name is required")
                .AndAlso(() => context.Action.ConfigMaps().Any(c => c.Namespace is null),
                    "ConfigMap Namespace is required");
        }

        /// <summary>
        /// Applies the config-map checks to the secrets collection.
        /// </summary>
        private static void ValidateSecrets(DeploymentActionValidationContext context)
        {
            // As with config maps, an empty secrets collection passes while a null one meets the
            // first condition. Any stops at the first secret missing a Name or Namespace, so a
            // single message covers any number of offending secrets.
            context.ValidateIf(() => context.Action.Secrets() is null,
                    "Secret resource definition was empty")
                .AndAlso(() => context.Action.Secrets().Any(c => c.Name is null),
                    "Secret name is required")
                .AndAlso(() => context.Action.Secrets().Any(c => c.Namespace is null),
                    "Secret Namespace is required");
        }
    }
}
