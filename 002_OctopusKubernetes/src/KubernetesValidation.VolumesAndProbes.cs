/*
 * Holds the validation predicates for a Deployment's pod template, each returning true when its
 * check passes. Every null-conditional chain falls back to true, so a missing spec, template,
 * affinity, volume list or container list counts as valid. Anti-affinity and probe checks defer to
 * validity properties on the nested objects and look only at liveness probes. Volume checks match
 * typed Volume entries, and the ConfigMap and Secret checks compare them with the paired resource.
 * The methods share no state and can be called in any order.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Extensibility.Actions.ActionHandlers.Validation;
using Octopus.Kubernetes.Resources;
using Octopus.Kubernetes.Resources.Deployment;

namespace Octopus.Kubernetes
{
    internal partial class KubernetesValidation : IDeploymentActionValidator
    {
        protected bool ValidatePodAntiAffinityValues(Resources.Deployment.Deployment deployment)
        {
            // A required term with no label selector or no match expressions is treated as valid.
            return deployment.Spec?.Template?.Spec?.Affinity?.PodAntiAffinity?.RequiredDuringSchedulingIgnoredDuringExecution?.All(r =>
                r.LabelSelector?.MatchExpressions?.All(p => p.ValuesValid) ?? true) ?? true;
        }

        /// <summary>
        /// Mirrors ValidatePodAntiAffinityValues but checks each match expression's OperatorValid
        /// instead of ValuesValid.
        /// </summary>
        protected bool ValidatePodAntiAffinityOperators(Resources.Deployment.Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Affinity?.PodAntiAffinity?.RequiredDuringSchedulingIgnoredDuringExecution?.All(r =>
                r.LabelSelector?.MatchExpressions?.All(p => p.OperatorValid) ?? true) ?? true;
        }

        /// <summary>
        /// Null volume entries are filtered out first, so they neither pass nor fail the name
        /// check.
        /// </summary>
        protected bool ValidateNames(Resources.Deployment.Deployment deployment)
        {
            // Entries are either typed Volume objects or raw dictionaries; anything else, or a
            // dictionary without "name", yields a null name, which fails.
            return deployment.Spec?.Template?.Spec?.Volumes?.Where(v => v != null).Select(v =>
                    {
                        if (v is Volume volumeV1) return volumeV1.Name;

                        if (v is Dictionary<string, object> dict && dict.ContainsKey("name"))
                            return (string) dict["name"];

                        return null;
                    })
                    .All(c => c != null && ResourceValidation.NameRegex.IsMatch(c)) ??
                true;
        }

        /// <summary>
        /// Passes if no typed ConfigMap volume uses a reference type other than "CustomResource",
        /// or if a ConfigMap is paired. For example, one ConfigMap volume with ReferenceNameType
        /// "LinkedResource" and a null ConfigMap gives false || false, which fails. Dictionary
        /// volume entries are not Volume instances and are ignored.
        /// </summary>
        protected bool ValidateConfigMaps(DeploymentConfigMapPair a)
        {
            return (a.Deployment.Spec?.Template?.Spec?.Volumes?.Where(v => v is Volume)
                       .Select(v => v as Volume)
                       .Where(v => v != null)
                       .Where(c => c.Type == "ConfigMap")
                       .All(c => c.ReferenceNameType == "CustomResource") ??
                   true) ||
                   a.ConfigMap != null;
        }

        /// <summary>
        /// Collects the item keys of linked ConfigMap volumes, treating null Items as empty. Each
        /// key must be in the paired ConfigMap's Data; if the ConfigMap or its Data is null, any
        /// key fails. With zero keys, All returns true.
        /// </summary>
        protected bool ValidateKeys(DeploymentConfigMapPair a)
        {
            return a.Deployment.Spec?.Template?.Spec?.Volumes?.Where(v => v is Volume)
                       .Select(v => v as Volume)
                       .Where(v => v != null)
                       .Where(c => c.Type == "ConfigMap")
                       .Where(c => c.ReferenceNameType == "LinkedResource")
                       .SelectMany(c => c.Items ?? Enumerable.Empty<KeyPath>()).Select(i => i.Key).All(k =>
                           a.ConfigMap?.Data?.ContainsKey(k) ?? false) ??
                   true;
        }

        /// <summary>
        /// The type test sits inside All, so non-Secret volumes pass instead of being filtered out
        /// first; the outcome matches ValidateConfigMaps with "Secret".
        /// </summary>
        protected bool ValidateSecrets(DeploymentSecretPair a)
        {
            return (a.Deployment.Spec?.Template?.Spec?.Volumes?.Where(v => v is Volume)
                       .Select(v => v as Volume)
                       .Where(v => v != null)
                       .All(c => c.Type != "Secret" || c.ReferenceNameType == "CustomResource") ??
                   true) ||
                   a.Secret != null;
        }

        /// <summary>
        /// Same key check as the ConfigMap overload, run against the paired Secret's Data.
        /// </summary>
        protected bool ValidateKeys(DeploymentSecretPair a)
        {
            return a.Deployment.Spec?.Template?.Spec?.Volumes?.Where(v => v is Volume)
                       .Select(v => v as Volume)
                       .Where(v => v != null)
                       .Where(c => c.Type == "Secret")
                       .Where(c => c.ReferenceNameType == "LinkedResource")
                       .SelectMany(c => c.Items ?? Enumerable.Empty<KeyPath>()).Select(i => i.Key).All(k =>
                           a.Secret?.Data?.ContainsKey(k) ?? false) ??
                   true;
        }

        /// <summary>
        /// A liveness probe needs at least one of Exec, HttpGet or TcpSocket; a container without a
        /// liveness probe passes.
        /// </summary>
        protected bool ValidateProbeHasHandler(Resources.Deployment.Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Containers?.All(c =>
                       c.LivenessProbe == null || c.LivenessProbe.Exec != null ||
                       c.LivenessProbe.HttpGet != null || c.LivenessProbe.TcpSocket != null) ??
                   true;
        }

        /// <summary>
        /// The port rule lives in HttpGet.PortValid; a container without a liveness probe or
        /// HttpGet handler passes.
        /// </summary>
        protected bool ValidateProbeHttpGetPortIsStringOrNonZero(Resources.Deployment.Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Containers?.All(c => c.LivenessProbe?.HttpGet?.PortValid ?? true) ?? true;
        }

        protected bool ValidateProbeHttpGetSchemeIsValid(Resources.Deployment.Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Containers?.All(c => c.LivenessProbe?.HttpGet?.SchemeValid ?? true) ?? true;
        }

        protected bool ValidateProbeHttpGetPathIsNonZeroLength(Resources.Deployment.Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Containers?.All(c => c.LivenessProbe?.HttpGet?.PathValid ?? true) ?? true;
        }

        protected bool ValidateProbeTcpSocketPortIsStringOrNonZero(Resources.Deployment.Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Containers?.All(c => c.LivenessProbe?.TcpSocket?.PortValid ?? true) ?? true;
        }

        /// <summary>
        /// Relies on the probe's own SuccessThresholdValid; containers without a liveness probe
        /// pass.
        /// </summary>
        protected bool ValidateProbeSuccessThresholdIsZeroOrOne(Resources.Deployment.Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Containers?.All(c => c.LivenessProbe?.SuccessThresholdValid ?? true) ?? true;
        }
    }
}
