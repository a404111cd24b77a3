/*
 * Checks the pod affinity and pod anti-affinity sections of a Deployment's pod template, term by
 * term and label-selector expression by expression, returning true only when each inspected item
 * passes its own validity flag. Deployment-level methods walk the optional chain down to a term
 * list and hand each term to a term-level helper through All. Weighted preferred terms reach their
 * selector through an inner PodAffinityTerm, while required terms hold it directly. A null at any
 * link of a chain yields true through ?? true, so a deployment without affinity settings passes
 * every check.
 */
using System.Linq;
using Octopus.Extensibility.Actions.ActionHandlers.Validation;
using Octopus.Kubernetes.Resources.Deployment;

namespace Octopus.Kubernetes
{
    partial class KubernetesValidation : IDeploymentActionValidator
    {
        /// <summary>
        /// A weighted term with no inner PodAffinityTerm, selector or expressions counts as valid;
        /// otherwise every expression's ValuesValid must hold.
        /// </summary>
        static bool PodAffinityPreferredTermValuesValid(WeightedPodAffinityTerm term)
        {
            return term.PodAffinityTerm?.LabelSelector?.MatchExpressions?.All(p => p.ValuesValid) ?? true;
        }

        static bool PodAffinityPreferredOperatorsValid(Deployment deployment)
        {
            // All stops at the first term whose operators fail, and an empty preferred list
            // passes, since All over no items is true.
            return deployment.Spec?.Template?.Spec?.Affinity?.PodAffinity?.PreferredDuringSchedulingIgnoredDuringExecution?.All(PodAffinityPreferredTermOperatorsValid) ?? true;
        }

        static bool PodAffinityPreferredTermOperatorsValid(WeightedPodAffinityTerm term)
        {
            return term.PodAffinityTerm?.LabelSelector?.MatchExpressions?.All(p => p.OperatorValid) ?? true;
        }

        static bool PodAffinityRequiredKeysValid(Deployment deployment)
        {
            // Required terms are plain PodAffinityTerm objects, so the term helper goes straight
            // to LabelSelector without the extra hop that weighted terms need.
            return deployment.Spec?.Template?.Spec?.Affinity?.PodAffinity?.RequiredDuringSchedulingIgnoredDuringExecution?.All(PodAffinityRequiredTermKeysValid) ?? true;
        }

        static bool PodAffinityRequiredTermKeysValid(PodAffinityTerm term)
        {
            return term.LabelSelector?.MatchExpressions?.All(p => p.KeyValid) ?? true;
        }

        static bool PodAffinityRequiredValuesValid(Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Affinity?.PodAffinity?.RequiredDuringSchedulingIgnoredDuringExecution?.All(PodAffinityRequiredTermValuesValid) ?? true;
        }

        static bool PodAffinityRequiredTermValuesValid(PodAffinityTerm term)
        {
            return term.LabelSelector?.MatchExpressions?.All(p => p.ValuesValid) ?? true;
        }

        static bool PodAffinityRequiredOperatorsValid(Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Affinity?.PodAffinity?.RequiredDuringSchedulingIgnoredDuringExecution?.All(PodAffinityRequiredTermOperatorsValid) ?? true;
        }

        static bool PodAffinityRequiredTermOperatorsValid(PodAffinityTerm term)
        {
            return term.LabelSelector?.MatchExpressions?.All(p => p.OperatorValid) ?? true;
        }

        static bool PodAntiAffinityPreferredWeightsValid(Deployment deployment)
        {
            // This checks each weighted term's own WeightValid rather than its selector
            // expressions; a null or empty list passes.
            return deployment.Spec?.Template?.Spec?.Affinity?.PodAntiAffinity?.PreferredDuringSchedulingIgnoredDuringExecution?.All(r => r.WeightValid) ?? true;
        }

        static bool PodAntiAffinityPreferredKeysValid(Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Affinity?.PodAntiAffinity?.PreferredDuringSchedulingIgnoredDuringExecution?.All(PodAntiAffinityPreferredTermKeysValid) ?? true;
        }

        static bool PodAntiAffinityPreferredTermKeysValid(WeightedPodAffinityTerm term)
        {
            // This has the same shape as the pod-affinity value and operator helpers but tests
            // KeyValid. For example, a term with two expressions whose second key is invalid
            // returns false after checking both.
            return term.PodAffinityTerm?.LabelSelector?.MatchExpressions?.All(p => p.KeyValid) ?? true;
        }

        static bool PodAntiAffinityPreferredValuesValid(Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Affinity?.PodAntiAffinity?.PreferredDuringSchedulingIgnoredDuringExecution?.All(PodAntiAffinityPreferredTermValuesValid) ?? true;
        }

        static bool PodAntiAffinityPreferredTermValuesValid(WeightedPodAffinityTerm term)
        {
            return term.PodAffinityTerm?.LabelSelector?.MatchExpressions?.All(p => p.ValuesValid) ?? true;
        }

        static bool PodAntiAffinityPreferredOperatorsValid(Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Affinity?.PodAntiAffinity?.PreferredDuringSchedulingIgnoredDuringExecution?.All(PodAntiAffinityPreferredTermOperatorsValid) ?? true;
        }

        static bool PodAntiAffinityPreferredTermOperatorsValid(WeightedPodAffinityTerm term)
        {
            return term.PodAffinityTerm?.LabelSelector?.MatchExpressions?.All(p => p.OperatorValid) ?? true;
        }

        static bool PodAntiAffinityRequiredKeysValid(Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Affinity?.PodAntiAffinity?.RequiredDuringSchedulingIgnoredDuringExecution?.All(PodAntiAffinityRequiredTermKeysValid) ?? true;
        }

        static bool PodAntiAffinityRequiredTermKeysValid(PodAffinityTerm term)
        {
            return term.LabelSelector?.MatchExpressions?.All(p => p.KeyValid) ?? true;
        }

        /// <summary>
        /// A term passes when every match expression has a valid key, values and operator; a term
        /// with no selector or expressions passes.
        /// </summary>
        static bool PodAntiAffinityRequiredTermMatchExpressionsValid(PodAffinityTerm term)
        {
            // With &&, ValuesValid and OperatorValid are read only when KeyValid is true, so an
            // expression that fails on its key is not checked further.
            return term.LabelSelector?.MatchExpressions?.All(p => p.KeyValid && p.ValuesValid && p.OperatorValid) ?? true;
        }

        static bool PodAntiAffinityRequiredMatchExpressionsValid(Deployment deployment)
        {
            // Unlike the separate key, value and operator checks, this runs all three against each
            // required anti-affinity term in one pass and fails on the first term with any bad
            // expression.
            return deployment.Spec?.Template?.Spec?.Affinity?.PodAntiAffinity?.RequiredDuringSchedulingIgnoredDuringExecution?.All(PodAntiAffinityRequiredTermMatchExpressionsValid) ?? true;
        }
    }
}
