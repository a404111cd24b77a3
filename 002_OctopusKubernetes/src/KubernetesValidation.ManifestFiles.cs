/*
 * Registers the checks applied to decoded Kubernetes manifest resources and runs them through one
 * entry point. Validate hands the manifest content and an error builder to
 * ManifestFileResourceDecoder, together with four registration callbacks. Each callback receives a
 * ManifestFileResource and attaches pairs of a predicate and an error factory, keyed by resource
 * type. Deployment and pod checks come in pairs: one predicate walks every container of the whole
 * object and reports only the file name, the other judges a single container. Predicates are
 * written so that true means acceptable, and most absent sections coalesce to true, so a missing
 * part passes.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Extensibility.Actions.ActionHandlers.Validation;
using Octopus.Extensibility.Validation;
using Octopus.Kubernetes.ManifestFiles;
using Octopus.Kubernetes.Resources.Deployment;
using Ingress = Octopus.Kubernetes.ManifestFiles.Ingress;

namespace Octopus.Kubernetes
{
    partial class KubernetesValidation : IDeploymentActionValidator
    {
        /// <summary>
        /// Returns whatever the decoder yields for the content, and nothing here filters or adds to
        /// it. The four registration methods are passed as delegates, so a new kind of check goes
        /// either into one of them or into a new method added to this argument list.
        /// </summary>
        public IEnumerable<ValidationError> Validate(ManifestFileContent content)
        {
            return ManifestFileResourceDecoder.DecodeAndValidate(content, Errors.Builder,
                DeploymentValidations,
                PodValidations,
                IngressValidation,
                NetworkPolicyValidation);
        }

        /// <summary>
        /// Registers Deployment checks, which reach containers through
        /// Spec.Template.Spec.Containers. Each Deployment-typed predicate uses All over the
        /// container list, so one bad container fails the whole Deployment; its Container-typed
        /// twin judges one container and mostly names it. Example: container A has a valid liveness
        /// failure threshold and container B an invalid one. The Deployment predicate is then
        /// false, while the Container predicate is true for A and false for B.
        /// </summary>
        private void DeploymentValidations(ManifestFileResource resource)
        {
            // Every level is null-conditional and the result coalesces to true. A Deployment
            // without spec, template or container list therefore passes, and so does an empty
            // container list, because All over no elements is true. A container without a liveness
            // probe passes through the inner ?? true.
            resource.AddValidation<Deployment>(
                a => a.Spec?.Template?.Spec?.Containers?.All(c => c.LivenessProbe?.FailureThresholdValid ?? true) ?? true,
                res => Errors.DeploymentHasInvalidLivenessFailureThreshold(res.FileName));

            // Container-typed twin of the previous check. Its error factory receives the container
            // as well as the resource, which is how the container name reaches the message.
            resource.AddValidation<Container>(
                c => c.LivenessProbe?.FailureThresholdValid ?? true,
                (cont, res) => Errors.DeploymentContainerLivenessFailureThreshold(res.FileName, cont.Name));

            resource.AddValidation<Deployment>(
                a => a.Spec?.Template?.Spec?.Containers?.All(c => c.LivenessProbe?.InitialDelaySecondsValid ?? true) ?? true,
                res => Errors.DeploymentHasInvalidLivenessInitialDelaySeconds(res.FileName));

            resource.AddValidation<Container>(
                c => c.LivenessProbe?.InitialDelaySecondsValid ?? true,
                (cont, res) => Errors.DeploymentContainerLivenessInitialDelaySeconds(res.FileName, cont.Name));

            resource.AddValidation<Deployment>(
                a => a.Spec?.Template?.Spec?.Containers?.All(c => c.LivenessProbe?.PeriodSecondsValid ?? true) ?? true,
                res => Errors.DeploymentHasInvalidLivenessPeriodSeconds(res.FileName));

            resource.AddValidation<Container>(
                c => c.LivenessProbe?.PeriodSecondsValid ?? true,
                (cont, res) => Errors.DeploymentContainerLivenessPeriodSeconds(res.FileName, cont.Name));

            resource.AddValidation<Deployment>(
                a => a.Spec?.Template?.Spec?.Containers?.All(c => c.LivenessProbe?.TimeoutSecondsValid ?? true) ?? true,
                res => Errors.DeploymentHasInvalidLivenessTimeoutSeconds(res.FileName));

            resource.AddValidation<Container>(
                c => c.LivenessProbe?.TimeoutSecondsValid ?? true,
                (cont, res) => Errors.DeploymentContainerLivenessTimeoutSeconds(res.FileName, cont.Name));

            // Readiness checks start here and add success threshold to the four timing fields
            // already checked for liveness probes.
            resource.AddValidation<Deployment>(
                a => a.Spec?.Template?.Spec?.Containers?.All(c => c.ReadinessProbe?.SuccessThresholdValid ?? true) ?? true,
                res => Errors.DeploymentHasInvalidReadinessSuccessThreshold(res.FileName));

            resource.AddValidation<Container>(
                c => c.ReadinessProbe?.SuccessThresholdValid ?? true,
                (cont, res) => Errors.DeploymentContainerReadinessSuccessThreshold(res.FileName, cont.Name));

            resource.AddValidation<Deployment>(
                a => a.Spec?.Template?.Spec?.Containers?.All(c => c.ReadinessProbe?.FailureThresholdValid ?? true) ?? true,
                res => Errors.DeploymentHasInvalidReadinessFailureThreshold(res.FileName));

            resource.AddValidation<Container>(
                c => c.ReadinessProbe?.FailureThresholdValid ?? true,
                (cont, res) => Errors.DeploymentContainerReadinessFailureThreshold(res.FileName, cont.Name));

            resource.AddValidation<Deployment>(
                a => a.Spec?.Template?.Spec?.Containers?.All(c => c.ReadinessProbe?.InitialDelaySecondsValid ?? true) ?? true,
                res => Errors.DeploymentHasInvalidReadinessInitialDelaySeconds(res.FileName));

            resource.AddValidation<Container>(
                c => c.ReadinessProbe?.InitialDelaySecondsValid ?? true,
                (cont, res) => Errors.DeploymentContainerReadinessInitialDelaySeconds(res.FileName, cont.Name));

            resource.AddValidation<Deployment>(
                a => a.Spec?.Template?.Spec?.Containers?.All(c => c.ReadinessProbe?.PeriodSecondsValid ?? true) ?? true,
                res => Errors.DeploymentHasInvalidReadinessPeriodSeconds(res.FileName));

            resource.AddValidation<Container>(
                c => c.ReadinessProbe?.PeriodSecondsValid ?? true,
                (cont, res) => Errors.DeploymentContainerReadinessPeriodSeconds(res.FileName, cont.Name));

            resource.AddValidation<Deployment>(
                a => a.Spec?.Template?.Spec?.Containers?.All(c => c.ReadinessProbe?.TimeoutSecondsValid ?? true) ?? true,
                res => Errors.DeploymentHasInvalidReadinessTimeoutSeconds(res.FileName));

            resource.AddValidation<Container>(
                c => c.ReadinessProbe?.TimeoutSecondsValid ?? true,
                (cont, res) => Errors.DeploymentContainerReadinessTimeoutSeconds(res.FileName, cont.Name));

            // A readiness probe is accepted only if it sets at least one handler among Exec,
            // HttpGet and TcpSocket, and a container with no readiness probe passes. Example: a
            // probe with only timing fields set has all three handlers null and fails. Liveness
            // probes get no such handler check in this method.
            resource.AddValidation<Deployment>(
                a => a.Spec?.Template?.Spec?.Containers?.All(c => c.ReadinessProbe == null || c.ReadinessProbe.Exec != null || c.ReadinessProbe.HttpGet != null || c.ReadinessProbe.TcpSocket != null) ?? true,
                res => Errors.DeploymentReadinessProbeHttpGetHandler(res.FileName));

            resource.AddValidation<Container>(
                c => c.ReadinessProbe == null || c.ReadinessProbe.Exec != null || c.ReadinessProbe.HttpGet != null || c.ReadinessProbe.TcpSocket != null,
                (cont, res) => Errors.DeploymentContainerReadinessProbeHttpGetHandler(res.FileName, cont.Name));

            // The HttpGet field checks pass when the probe or its HttpGet section is absent, so
            // they only judge containers that use an HTTP handler. A probe with only TcpSocket
            // passes all three of them.
            resource.AddValidation<Deployment>(
                a => a.Spec?.Template?.Spec?.Containers?.All(c => c.ReadinessProbe?.HttpGet?.PortValid ?? true) ?? true,
                res => Errors.DeploymentReadinessProbeHttpGetHandler(res.FileName));

            resource.AddValidation<Container>(
                c => c.ReadinessProbe?.HttpGet?.PortValid ?? true,
                (cont, res) => Errors.DeploymentContainerReadinessProbeHttpGetPort(res.FileName, cont.Name));


            resource.AddValidation<Deployment>(
                a => a.Spec?.Template?.Spec?.Containers?.All(c => c.ReadinessProbe?.HttpGet?.SchemeValid ?? true) ?? true,
                res => Errors.DeploymentReadinessProbeHttpGetHandler(res.FileName));

            resource.AddValidation<Container>(
                c => c.ReadinessProbe?.HttpGet?.SchemeValid ?? true,
                (cont, res) => Errors.DeploymentContainerReadinessProbeHttpGetScheme(res.FileName, cont.Name));

            resource.AddValidation<Deployment>(
                a => a.Spec?.Template?.Spec?.Containers?.All(c => c.ReadinessProbe?.HttpGet?.PathValid ?? true) ?? true,
                res => Errors.DeploymentReadinessProbeHttpGetHandler(res.FileName));

            resource.AddValidation<Container>(
                c => c.ReadinessProbe?.HttpGet?.PathValid ?? true,
                (cont, res) => Errors.DeploymentContainerReadinessProbeHttpGetPath(res.FileName, cont.Name));

            // Same pattern for TcpSocket: only a present TcpSocket section has its port judged.
            resource.AddValidation<Deployment>(
                a => a.Spec?.Template?.Spec?.Containers?.All(c => c.ReadinessProbe?.TcpSocket?.PortValid ?? true) ?? true,
                res => Errors.DeploymentReadinessProbeHttpGetHandler(res.FileName));

            resource.AddValidation<Container>(
                c => c.ReadinessProbe?.TcpSocket?.PortValid ?? true,
                (cont, res) => Errors.DeploymentContainerReadinessProbeTcpSocketPort(res.FileName, cont.Name));

            // Unlike the probe checks, the name check has no absent-passes default at container
            // level, because NameValid is read on every container in the list.
            resource.AddValidation<Deployment>(
                a => a.Spec?.Template?.Spec?.Containers?.All(c => c.NameValid) ?? true,
                res => Errors.DeploymentContainerNameValueIsInvalid(res.FileName));

            resource.AddValidation<Container>(
                c => c.NameValid,
                (cont, res) => Errors.DeploymentContainerNameValueIsInvalid(res.FileName));

            // Ports and VolumeMounts are nested lists. A container with neither list passes;
            // otherwise every entry must report valid. Example: one port entry whose
            // ContainerPortValueValid is false fails that container, and through All the
            // Deployment too.
            resource.AddValidation<Deployment>(
                a => a.Spec?.Template?.Spec?.Containers?.All(c => c.Ports?.All(v => v.ContainerPortValueValid) ?? true) ?? true,
                res => Errors.DeploymentContainerPortValueIsInvalid(res.FileName));

            resource.AddValidation<Container>(
                c => c.Ports?.All(v => v.ContainerPortValueValid) ?? true,
                (cont, res) => Errors.DeploymentContainerPortValueIsInvalid(res.FileName));

            resource.AddValidation<Deployment>(
                a => a.Spec?.Template?.Spec?.Containers?.All(c => c.VolumeMounts?.All(v => v.NameValid) ?? true) ?? true,
                res => Errors.DeploymentContainerVolumeMountNameIsInvalid(res.FileName));

            resource.AddValidation<Container>(
                c => c.VolumeMounts?.All(v => v.NameValid) ?? true,
                (cont, res) => Errors.DeploymentContainerVolumeMountNameIsInvalid(res.FileName));
        }

        /// <summary>
        /// Registers the same seventeen checks as DeploymentValidations, but for bare pods. Here
        /// containers sit directly under Spec.Containers, and the container type is
        /// Resources.Pod.Container rather than the Container imported from the Deployment resources
        /// namespace. Both sets of registrations are therefore needed to cover each kind of
        /// manifest.
        /// </summary>
        private void PodValidations(ManifestFileResource resource)
        {
            // A pod with no spec, no container list or an empty list passes.
            resource.AddValidation<Pods.Pod>(
                a => a.Spec?.Containers?.All(c => c.LivenessProbe?.FailureThresholdValid ?? true) ?? true,
                res => Errors.PodHasInvalidLivenessFailureThreshold(res.FileName));

            resource.AddValidation<Resources.Pod.Container>(
                c => c.LivenessProbe?.FailureThresholdValid ?? true,
                (cont, res) => Errors.PodContainerLivenessFailureThreshold(res.FileName, cont.Name));

            resource.AddValidation<Pods.Pod>(
                a => a.Spec?.Containers?.All(c => c.LivenessProbe?.InitialDelaySecondsValid ?? true) ?? true,
                res => Errors.PodHasInvalidLivenessInitialDelaySeconds(res.FileName));

            resource.AddValidation<Resources.Pod.Container>(
                c => c.LivenessProbe?.InitialDelaySecondsValid ?? true,
                (cont, res) => Errors.PodContainerLivenessInitialDelaySeconds(res.FileName, cont.Name));

            resource.AddValidation<Pods.Pod>(
                a => a.Spec?.Containers?.All(c => c.LivenessProbe?.PeriodSecondsValid ?? true) ?? true,
                res => Errors.PodHasInvalidLivenessPeriodSeconds(res.FileName));

            resource.AddValidation<Resources.Pod.Container>(
                c => c.LivenessProbe?.PeriodSecondsValid ?? true,
                (cont, res) => Errors.PodContainerLivenessPeriodSeconds(res.FileName, cont.Name));

            resource.AddValidation<Pods.Pod>(
                a => a.Spec?.Containers?.All(c => c.LivenessProbe?.TimeoutSecondsValid ?? true) ?? true,
                res => Errors.PodHasInvalidLivenessTimeoutSeconds(res.FileName));

            resource.AddValidation<Resources.Pod.Container>(
                c => c.LivenessProbe?.TimeoutSecondsValid ?? true,
                (cont, res) => Errors.PodContainerLivenessTimeoutSeconds(res.FileName, cont.Name));

            resource.AddValidation<Pods.Pod>(
                a => a.Spec?.Containers?.All(c => c.ReadinessProbe?.SuccessThresholdValid ?? true) ?? true,
                res => Errors.PodHasInvalidReadinessSuccessThreshold(res.FileName));

            resource.AddValidation<Resources.Pod.Container>(
                c => c.ReadinessProbe?.SuccessThresholdValid ?? true,
                (cont, res) => Errors.PodContainerReadinessSuccessThreshold(res.FileName, cont.Name));

            resource.AddValidation<Pods.Pod>(
                a => a.Spec?.Containers?.All(c => c.ReadinessProbe?.FailureThresholdValid ?? true) ?? true,
                res => Errors.PodHasInvalidReadinessFailureThreshold(res.FileName));

            resource.AddValidation<Resources.Pod.Container>(
                c => c.ReadinessProbe?.FailureThresholdValid ?? true,
                (cont, res) => Errors.PodContainerReadinessFailureThreshold(res.FileName, cont.Name));

            resource.AddValidation<Pods.Pod>(
                a => a.Spec?.Containers?.All(c => c.ReadinessProbe?.InitialDelaySecondsValid ?? true) ?? true,
                res => Errors.PodHasInvalidReadinessInitialDelaySeconds(res.FileName));

            resource.AddValidation<Resources.Pod.Container>(
                c => c.ReadinessProbe?.InitialDelaySecondsValid ?? true,
                (cont, res) => Errors.PodContainerReadinessInitialDelaySeconds(res.FileName, cont.Name));

            resource.AddValidation<Pods.Pod>(
                a => a.Spec?.Containers?.All(c => c.ReadinessProbe?.PeriodSecondsValid ?? true) ?? true,
                res => Errors.PodHasInvalidReadinessPeriodSeconds(res.FileName));

            resource.AddValidation<Resources.Pod.Container>(
                c => c.ReadinessProbe?.PeriodSecondsValid ?? true,
                (cont, res) => Errors.PodContainerReadinessPeriodSeconds(res.FileName, cont.Name));

            resource.AddValidation<Pods.Pod>(
                a => a.Spec?.Containers?.All(c => c.ReadinessProbe?.TimeoutSecondsValid ?? true) ?? true,
                res => Errors.PodHasInvalidReadinessTimeoutSeconds(res.FileName));

            resource.AddValidation<Resources.Pod.Container>(
                c => c.ReadinessProbe?.TimeoutSecondsValid ?? true,
                (cont, res) => Errors.PodContainerReadinessTimeoutSeconds(res.FileName, cont.Name));

            // Same handler rule as for deployments: a container with no readiness probe passes,
            // and a probe needs at least one of Exec, HttpGet or TcpSocket.
            resource.AddValidation<Pods.Pod>(
                a => a.Spec?.Containers?.All(c => c.ReadinessProbe == null || c.ReadinessProbe.Exec != null || c.ReadinessProbe.HttpGet != null || c.ReadinessProbe.TcpSocket != null) ?? true,
                res => Errors.PodReadinessProbeHttpGetHandler(res.FileName));

            resource.AddValidation<Resources.Pod.Container>(
                c => c.ReadinessProbe == null || c.ReadinessProbe.Exec != null || c.ReadinessProbe.HttpGet != null || c.ReadinessProbe.TcpSocket != null,
                (cont, res) => Errors.PodContainerReadinessProbeHttpGetHandler(res.FileName, cont.Name));

            resource.AddValidation<Pods.Pod>(
                a => a.Spec?.Containers?.All(c => c.ReadinessProbe?.HttpGet?.PortValid ?? true) ?? true,
                res => Errors.PodReadinessProbeHttpGetHandler(res.FileName));

            resource.AddValidation<Resources.Pod.Container>(
                c => c.ReadinessProbe?.HttpGet?.PortValid ?? true,
                (cont, res) => Errors.PodContainerReadinessProbeHttpGetPort(res.FileName, cont.Name));


            resource.AddValidation<Pods.Pod>(
                a => a.Spec?.Containers?.All(c => c.ReadinessProbe?.HttpGet?.SchemeValid ?? true) ?? true,
                res => Errors.PodReadinessProbeHttpGetHandler(res.FileName));

            resource.AddValidation<Resources.Pod.Container>(
                c => c.ReadinessProbe?.HttpGet?.SchemeValid ?? true,
                (cont, res) => Errors.PodContainerReadinessProbeHttpGetScheme(res.FileName, cont.Name));

            resource.AddValidation<Pods.Pod>(
                a => a.Spec?.Containers?.All(c => c.ReadinessProbe?.HttpGet?.PathValid ?? true) ?? true,
                res => Errors.PodReadinessProbeHttpGetHandler(res.FileName));

            resource.AddValidation<Resources.Pod.Container>(
                c => c.ReadinessProbe?.HttpGet?.PathValid ?? true,
                (cont, res) => Errors.PodContainerReadinessProbeHttpGetPath(res.FileName, cont.Name));

            resource.AddValidation<Pods.Pod>(
                a => a.Spec?.Containers?.All(c => c.ReadinessProbe?.TcpSocket?.PortValid ?? true) ?? true,
                res => Errors.PodReadinessProbeHttpGetHandler(res.FileName));

            resource.AddValidation<Resources.Pod.Container>(
                c => c.ReadinessProbe?.TcpSocket?.PortValid ?? true,
                (cont, res) => Errors.PodContainerReadinessProbeTcpSocketPort(res.FileName, cont.Name));

            // The name, port and volume mount checks close the list. Like their deployment
            // counterparts, they report only the file name even at container level.
            resource.AddValidation<Pods.Pod>(
                a => a.Spec?.Containers?.All(c => c.NameValid) ?? true,
                res => Errors.PodContainerNameValueIsInvalid(res.FileName));

            resource.AddValidation<Resources.Pod.Container>(
                c => c.NameValid,
                (cont, res) => Errors.PodContainerNameValueIsInvalid(res.FileName));

            resource.AddValidation<Pods.Pod>(
                a => a.Spec?.Containers?.All(c => c.Ports?.All(v => v.ContainerPortValueValid) ?? true) ?? true,
                res => Errors.PodContainerPortValueIsInvalid(res.FileName));

            resource.AddValidation<Resources.Pod.Container>(
                c => c.Ports?.All(v => v.ContainerPortValueValid) ?? true,
                (cont, res) => Errors.PodContainerPortValueIsInvalid(res.FileName));

            resource.AddValidation<Pods.Pod>(
                a => a.Spec?.Containers?.All(c => c.VolumeMounts?.All(v => v.NameValid) ?? true) ?? true,
                res => Errors.PodContainerVolumeMountNameIsInvalid(res.FileName));

            resource.AddValidation<Resources.Pod.Container>(
                c => c.VolumeMounts?.All(v => v.NameValid) ?? true,
                (cont, res) => Errors.PodContainerVolumeMountNameIsInvalid(res.FileName));
        }

        /// <summary>
        /// Registers three Ingress checks: the default backend's port, each path backend's port and
        /// each rule's HTTP value. An absent spec, backend or rule list passes each of them.
        /// </summary>
        private void IngressValidation(ManifestFileResource resource)
        {
            // Only the spec-level default backend is judged here; backends under rules are covered
            // by the next registration.
            resource.AddValidation<Ingress.Ingress>(
                i => i.Spec?.Backend?.PortValueValid ?? true,
                r => Errors.IngressBackendHasInvalidPort(r.FileName));
            // Every path backend of every rule must have a valid port, and a path with no backend
            // passes, as does a rule with no paths, which the next rule reports.
            resource.AddValidation<Ingress.Ingress>(
                i => i.Spec?.Rules?.All(v => v.HttpRule?.Paths?.All(h => h.Backend?.PortValueValid ?? true) ?? true) ?? true,
                r => Errors.IngressRuleBackendHasInvalidPort(r.FileName));

            // Every rule is checked through HttpValueValid. A null rule list passes, and so does
            // an empty one, because All over nothing is true.
            resource.AddValidation<Ingress.Ingress>(
                i => i.Spec?.Rules?.All(c => c.HttpValueValid) ?? true,
                r => Errors.IngressRuleHttpValueIsInvalid(r.FileName));
        }

        /// <summary>
        /// Registers NetworkPolicy checks. Most predicates compare a nullable result with true or
        /// coalesce it to true, so a missing Spec passes. The pod selector emptiness check is the
        /// exception, described where it is registered.
        /// </summary>
        private void NetworkPolicyValidation(ManifestFileResource resource)
        {
            // Fails only when the pod selector, egress and ingress are all reported empty.
            // Example: PodSelectorIsEmpty true, EgressIsEmpty true and IngressIsEmpty false give
            // false || false || true, so the policy passes; with all three true it fails. A null
            // Spec makes each term null != true, which is true.
            resource.AddValidation<NetworkPolicy.NetworkPolicy>(
                n => n.Spec?.PodSelectorIsEmpty != true || n.Spec?.EgressIsEmpty != true || n.Spec?.IngressIsEmpty != true,
                r => Errors.NetworkPolicyAllEmpty(r.FileName));

            // Fails only when IngressIsEmpty is true and Ingress itself is null. An ingress
            // reported empty but with a non-null Ingress value passes, as does a policy without a
            // Spec.
            resource.AddValidation<NetworkPolicy.NetworkPolicy>(
                n => n.Spec?.IngressIsEmpty != true || n.Spec?.Ingress != null,
                r => Errors.NetworkPolicyIngressEmpty(r.FileName));

            // The ingress protocol and peer type checks delegate to Spec properties and pass when
            // Spec is null.
            resource.AddValidation<NetworkPolicy.NetworkPolicy>(
                n => n.Spec?.IngressPortProtocolValid ?? true,
                r => Errors.NetworkPolicyIngressPortProtocol(r.FileName));

            resource.AddValidation<NetworkPolicy.NetworkPolicy>(
                n => n.Spec?.IngressFromTypeValid ?? true,
                r => Errors.NetworkPolicyIngressFromType(r.FileName));

            // Egress counterpart of the ingress emptiness rule, with the same truth table over
            // EgressIsEmpty and Egress.
            resource.AddValidation<NetworkPolicy.NetworkPolicy>(
                n => n.Spec?.EgressIsEmpty != true || n.Spec?.Egress != null,
                r => Errors.NetworkPolicyEgressEmpty(r.FileName));

            resource.AddValidation<NetworkPolicy.NetworkPolicy>(
                n => n.Spec?.EgressPortProtocolValid ?? true,
                r => Errors.NetworkPolicyEgressPortProtocol(r.FileName));

            resource.AddValidation<NetworkPolicy.NetworkPolicy>(
                n => n.Spec?.EgressToTypeValid ?? true,
                r => Errors.NetworkPolicyEgressToType(r.FileName));


            // Uses && rather than ||, so it passes only when the selector is not reported empty
            // and PodSelector is non-null. A null Spec leaves PodSelector null, so unlike the
            // other policy checks this one fails on it. A policy whose three sections are all
            // empty fails this check as well as the first one registered.
            resource.AddValidation<NetworkPolicy.NetworkPolicy>(
                n => n.Spec?.PodSelectorIsEmpty != true && n.Spec?.PodSelector != null,
                r => Errors.NetworkPolicyPodSelectorEmpty(r.FileName));

            // Judges the selector contents through PodSelectorValid; a null Spec passes.
            resource.AddValidation<NetworkPolicy.NetworkPolicy>(
                n => n.Spec?.PodSelectorValid ?? true,
                r => Errors.NetworkPolicyPodSelectorInvalid(r.FileName));
        }
    }
}
