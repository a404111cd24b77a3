/*
 * Validates Kubernetes Deployment objects taken from the deployment's variables before the
 * deployment runs. Validate parses each non-blank Deployment object, then runs a series of
 * independent checks over the parsed resources. The checks cover reserved label prefixes, weights,
 * keys, values and operators of node affinity terms, and weights and keys of pod affinity terms.
 * Each failing check records its own error code on the validation result, so several errors can be
 * reported at once.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Diagnostics;
using Octopus.Extensibility.Actions.ActionHandlers.Validation;
using Octopus.Extensibility.Actions.Session;
using Octopus.Kubernetes.Resources.Deployment;
using Octopus.Kubernetes.Serialization;
using Octopus.Server.Extensibility.Extensions.Conventions;
using NodeSelectorTerm = Octopus.Kubernetes.Resources.Deployment.NodeSelectorTerm;

namespace Octopus.Kubernetes
{
    internal partial class KubernetesValidation : IDeploymentActionValidator
    {
        /// <summary>
        /// The checks run in sequence with no early exit, and each check records at most one error
        /// however many deployments break it.
        /// </summary>
        public bool Validate(IDeploymentPreparation context, IDeploymentValidationResult actionValidation)
        {
            // The query is deferred, so each All below enumerates it again and parses the YAML
            // anew. With no Deployment objects, every check passes.
            var deployments = context.Variables.GetIndexed(ScriptVariables.K8SObjects)
                .Where(o => o.Kind == "Deployment")
                .Where(o => !o.IsBlankObject())
                .Select(YamlToResource.Parse);

            // A missing link in a null-conditional chain yields null, and the != false comparison
            // counts null as passing, so only an explicit false fails. A label key " Octopus.app"
            // is trimmed to "Octopus.app", matches the prefix and fails. A null key gives null and
            // passes.
            if (!deployments.All(a => a.Metadata?.Labels?.All(l => l.Key?.Trim().StartsWith("Octopus.") != true) != false))
            {
                actionValidation.RecordError("DEPLOYMENT_LABEL_PREFIX",
                    "Labels should not be prefixed with `Octopus.`. This prefix is reserved for use by Octopus Deploy.");
            }
            
            if (!deployments.All(a => a.Spec?.Template?.Spec?.Affinity?.NodeAffinity?.PreferredDuringSchedulingIgnoredDuringExecution?.All(r => r.WeightValid) != false))
            {
                actionValidation.RecordError("NODE_AFFINITY_WEIGHT",
                    "Node preferences must have a weight between 1 and 100.");
            }
            
            // Keys and values share one error code. This check and the required-term key check can
            // both record it, with the same message.
            if (!deployments.All(a => a.Spec?.Template?.Spec?.Affinity?.NodeAffinity?.PreferredDuringSchedulingIgnoredDuringExecution?.All(r => r.Preference?.MatchExpressions?.All(p => p.KeyValid) != false) != false))
            {
                actionValidation.RecordError("NODE_AFFINITY_INVALID_CHARACTERS",
                    "Node keys may only contain alphanumeric characters, -, and _.");
            }
            
            if (!deployments.All(a => a.Spec?.Template?.Spec?.Affinity?.NodeAffinity?.PreferredDuringSchedulingIgnoredDuringExecution?.All(r => r.Preference?.MatchExpressions?.All(p => p.ValuesValid) != false) != false))
            {
                actionValidation.RecordError("NODE_AFFINITY_INVALID_CHARACTERS",
                    "Node values may only contain alphanumeric characters, -, and _.");
            }
            
            if (!deployments.All(a => a.Spec?.Template?.Spec?.Affinity?.NodeAffinity?.PreferredDuringSchedulingIgnoredDuringExecution?.All(r => r.Preference?.MatchExpressions?.All(p => p.OperatorValid) != false) != false))
            {
                actionValidation.RecordError("NODE_AFFINITY_INVALID_OPERATOR",
                    "Node preferences only support the `In`, `NotIn`, `Exists`, `DoesNotExist`, `Gt` and `Lt` operators.");
            }
            
            // Required terms are reached through NodeSelectorTerms, whose match expressions sit
            // directly on each term rather than under a Preference.
            if (!deployments.All(a => a.Spec?.Template?.Spec?.Affinity?.NodeAffinity?.RequiredDuringSchedulingIgnoredDuringExecution?.NodeSelectorTerms?.All(r => r.MatchExpressions?.All(p => p.KeyValid) != false) != false))
            {
                actionValidation.RecordError("NODE_AFFINITY_INVALID_CHARACTERS",
                    "Node keys may only contain alphanumeric characters, -, and _.");
            }
            
            if (!deployments.All(a => a.Spec?.Template?.Spec?.Affinity?.NodeAffinity?.RequiredDuringSchedulingIgnoredDuringExecution?.NodeSelectorTerms?.All(r => r.MatchExpressions?.All(p => p.ValuesValid) != false) != false))
            {
                actionValidation.RecordError("NODE_AFFINITY_INVALID_CHARACTERS",
                    "Node values may only contain alphanumeric characters, -, and _.");
            }
            
            if (!deployments.All(a => a.Spec?.Template?.Spec?.Affinity?.NodeAffinity?.RequiredDuringSchedulingIgnoredDuringExecution?.NodeSelectorTerms?.All(r => r.MatchExpressions?.All(p => p.OperatorValid) != false) != false))
            {
                actionValidation.RecordError("NODE_AFFINITY_INVALID_OPERATOR",
                    "Node selectors only support the `In`, `NotIn`, `Exists`, `DoesNotExist`, `Gt` and `Lt` operators.");
            }
            
            if (!deployments.All(a => a.Spec?.Template?.Spec?.Affinity?.PodAffinity?.PreferredDuringSchedulingIgnoredDuringExecution?.All(r => r.WeightValid) != false))
            {
                actionValidation.RecordError("POD_AFFINITY_WEIGHT",
                    "Pod affinities must have a weight between 1 and 100.");
            }

            // Only preferred pod affinity terms are checked here, through each term's label
            // selector.
            if (!deployments.All(a =>
                a.Spec?.Template?.Spec?.Affinity?.PodAffinity?.PreferredDuringSchedulingIgnoredDuringExecution?.All(
                    r => r.PodAffinityTerm?.LabelSelector?.MatchExpressions?.All(p => p.KeyValid) != false) != false))
            {
                actionValidation.RecordError("POD_AFFINITY_INVALID_CHARACTERS",
                    "Pod affinity cannot have spaces in key names.");
            }

            // The result is always true, so callers learn of failures only from the errors
            // recorded on actionValidation.
            return true;
        }
    }
}
