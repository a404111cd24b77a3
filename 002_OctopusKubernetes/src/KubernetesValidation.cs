/*
 * Registers FluentValidation rules that check the property dictionary of a Kubernetes step action.
 * Each rule rebuilds a resource model from `a.Properties` through BuildDeployment, BuildService,
 * BuildIngress, BuildConfigMap, BuildSecret or BuildCustomResource, then tests one condition on
 * it. A failure is reported under a fixed property key set by OverridePropertyName rather than
 * under the rule's expression. Each rule's When guard picks the action type and, for the container
 * step, the enabled feature and whether the resource was built, which also keeps the predicates
 * away from a null model where they dereference it. Rules are independent chains, so one bad value
 * can raise several messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentValidation;
using Octopus.Extensibility.Actions;
using Octopus.Extensibility.Actions.ActionHandlers.Validation;
using Octopus.Kubernetes.Resources;
using Octopus.Kubernetes.Resources.Configmap;
using Octopus.Kubernetes.Resources.Deployment;
using Octopus.Kubernetes.Resources.Ingress;
using Octopus.Kubernetes.Resources.Service;

namespace Octopus.Kubernetes
{
    internal partial class KubernetesValidation: IDeploymentActionValidator
    {
        /// <summary>
        /// Only adds rules to the supplied validator; nothing is checked until that validator runs
        /// against a DeploymentActionValidationContext. Every rule is its own RuleFor chain holding
        /// a single Must, so the When at the end of each chain gates just that Must. The order of
        /// the chains sets the order in which their messages appear, not whether they run.
        /// </summary>
        public void AddDeploymentValidationRule(FluentValidation.AbstractValidator<DeploymentActionValidationContext> validator)
        {
            // Deployment
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Metadata?.NameValid ?? false)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.DeploymentName")
                .WithMessage("The deployment resource name must consist of lower case alphanumeric characters, '-' or '.', and must start and end with an alphanumeric character.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // Unlike the name rule above, which uses `?? false` so a deployment without Metadata
            // fails, this rule uses `?? true`. A deployment with no Metadata therefore passes the
            // label check, and only the name rule reports the missing metadata.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Metadata?.LabelsValid ?? true)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.DeploymentLabels")
                .WithMessage("Deployment label names must consist of alphanumeric characters, '-', '_' or '.', and must start and end with an alphanumeric character, and values must be no more than 63 characters")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // When Spec is null, the chain yields null and `?? true` turns it into a pass. This
            // rule and the progress deadline rule after it therefore accept a deployment that has
            // no spec section, leaving the flag on the spec to judge only values that are present.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.ReplicasValid ?? true)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Replicas")
                .WithMessage("The replica count must be a whole number.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The progress deadline is read from the deployment spec itself, one level above the
            // pod template. Apart from the flag it reads, this rule mirrors the replica rule
            // before it, including the pass on a null Spec.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.ProgressDeadlineSecondsValid ?? true)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.ProgressDeadlineSeconds")
                .WithMessage("The progression deadline must be a whole number.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The grace period sits two levels deeper, on the pod template's own spec. A null at
            // Spec, Template or the inner Spec makes the whole chain null, and the rule passes.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.TerminationGracePeriodSecondsValid ?? true)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.TerminationGracePeriodSeconds")
                .WithMessage("The pod termination grace period must be a whole number.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // This reads the pod template's labels, not the deployment metadata labels checked
            // above, yet it reports under the same DeploymentLabels key.
            // `string.StartsWith(string)` is case-sensitive, so "Octopus.Role" fails while
            // "octopus.role" passes. A null Labels collection passes, and so does an empty one,
            // since All over no items is true.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Metadata?.Labels == null || a.Spec.Template.Metadata.Labels.All(l => !l.Key.StartsWith("Octopus.")))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.DeploymentLabels")
                .WithMessage("The label keys must not start with \"Octopus.\"")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // node affinity
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Affinity?.NodeAffinity?.PreferredDuringSchedulingIgnoredDuringExecution == null || 
                               a.Spec.Template.Spec.Affinity.NodeAffinity.PreferredDuringSchedulingIgnoredDuringExecution.All(affinity => affinity.WeightValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.NodeAffinity")
                .WithMessage("The preferred node affinity must have a weight between 1 and 100.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // A null preferred list passes through the left side of `||`. Inside a term, a null
            // Preference or a null MatchExpressions makes `?.All` yield null, which `?? true`
            // turns into a pass, so a term that carries only a weight is accepted. A single
            // expression anywhere whose KeyValid is false fails the whole rule.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Affinity?.NodeAffinity?.PreferredDuringSchedulingIgnoredDuringExecution == null || 
                             a.Spec.Template.Spec.Affinity.NodeAffinity.PreferredDuringSchedulingIgnoredDuringExecution.All(affinity => affinity.Preference?.MatchExpressions?.All(p => p.KeyValid) ?? true))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.NodeAffinity")
                .WithMessage("The preferred node affinity labels must consist of alphanumeric characters, '-', '_' or '.', and must start and end with an alphanumeric character.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // Same traversal as the key rule above, but it reads each expression's ValuesValid
            // flag. The message reports empty values without naming the term, because All stops at
            // the first term that fails.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Affinity?.NodeAffinity?.PreferredDuringSchedulingIgnoredDuringExecution == null || 
                             a.Spec.Template.Spec.Affinity.NodeAffinity.PreferredDuringSchedulingIgnoredDuringExecution.All(affinity => affinity.Preference?.MatchExpressions?.All(p => p.ValuesValid) ?? true))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.NodeAffinity")
                .WithMessage("The preferred node affinity values must not be empty.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The set of accepted operators is decided by each expression's OperatorValid flag.
            // The list in the message is text only, so it has to be edited separately if that set
            // changes.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Affinity?.NodeAffinity?.PreferredDuringSchedulingIgnoredDuringExecution == null || 
                             a.Spec.Template.Spec.Affinity.NodeAffinity.PreferredDuringSchedulingIgnoredDuringExecution.All(affinity => affinity.Preference?.MatchExpressions?.All(p => p.OperatorValid) ?? true))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.NodeAffinity")
                .WithMessage("The preferred node affinity operator must be set to In, NotIn, Exists, DoesNotExist, Gt or Lt.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The required node affinity is a single selector, so each of its terms is checked
            // rather than a list of weighted terms. A null required section passes.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Affinity?.NodeAffinity?.RequiredDuringSchedulingIgnoredDuringExecution == null || 
                             (a.Spec.Template.Spec.Affinity.NodeAffinity.RequiredDuringSchedulingIgnoredDuringExecution.NodeSelectorTerms?.All(t => t.MatchExpressions?.All(p => p.KeyValid) ?? true) ?? true))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.NodeAffinity")
                .WithMessage("The required node affinity labels must consist of alphanumeric characters, '-', '_' or '.', and must start and end with an alphanumeric character.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // Two `?? true` fallbacks are in play here. The inner one passes a term without
            // MatchExpressions, and the outer one passes a NodeSelectorTerms list that is null. An
            // empty terms list also passes, because All over no items is true.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Affinity?.NodeAffinity?.RequiredDuringSchedulingIgnoredDuringExecution == null || 
                             (a.Spec.Template.Spec.Affinity.NodeAffinity.RequiredDuringSchedulingIgnoredDuringExecution.NodeSelectorTerms?.All(t => t.MatchExpressions?.All(p => p.ValuesValid) ?? true) ?? true))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.NodeAffinity")
                .WithMessage("The required node affinity values must not be empty.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // This message and the preferred node affinity one list six operators, while the pod
            // affinity messages list four. Each expression's OperatorValid flag, not this rule,
            // decides what is actually accepted.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Affinity?.NodeAffinity?.RequiredDuringSchedulingIgnoredDuringExecution == null || 
                             (a.Spec.Template.Spec.Affinity.NodeAffinity.RequiredDuringSchedulingIgnoredDuringExecution.NodeSelectorTerms?.All(t => t.MatchExpressions?.All(p => p.OperatorValid) ?? true) ?? true))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.NodeAffinity")
                .WithMessage("The required node affinity operator must be set to In, NotIn, Exists, DoesNotExist, Gt or Lt.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            
            // pod affinity
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Affinity?.PodAffinity?.PreferredDuringSchedulingIgnoredDuringExecution == null || 
                             a.Spec.Template.Spec.Affinity.PodAffinity.PreferredDuringSchedulingIgnoredDuringExecution.All(affinity => affinity.WeightValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.PodAffinity")
                .WithMessage("The preferred pod affinity rules must have a weight between 1 and 100.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // Preferred pod affinity terms nest their selector two levels down, under
            // PodAffinityTerm and then LabelSelector. A null at either level, or at
            // MatchExpressions, makes the term pass. Any expression whose KeyValid is false fails
            // the rule.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Affinity?.PodAffinity?.PreferredDuringSchedulingIgnoredDuringExecution == null || 
                           a.Spec.Template.Spec.Affinity.PodAffinity.PreferredDuringSchedulingIgnoredDuringExecution.All(affinity => affinity.PodAffinityTerm?.LabelSelector?.MatchExpressions?.All(p => p.KeyValid) ?? true))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.PodAffinity")
                .WithMessage("The preferred pod affinity labels must consist of alphanumeric characters, '-', '_' or '.', and must start and end with an alphanumeric character.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The values and operator checks for this list are passed as method groups. How a term
            // with missing parts is treated is therefore decided inside
            // PodAffinityPreferredTermValuesValid and not shown in this rule, unlike the inline
            // key rule above.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Affinity?.PodAffinity?.PreferredDuringSchedulingIgnoredDuringExecution == null || 
                           a.Spec.Template.Spec.Affinity.PodAffinity.PreferredDuringSchedulingIgnoredDuringExecution.All(PodAffinityPreferredTermValuesValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.PodAffinity")
                .WithMessage("The preferred pod affinity values must not be empty.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // All stops at the first term the helper rejects. The message therefore says only that
            // some operator is wrong, not which term holds it.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Affinity?.PodAffinity?.PreferredDuringSchedulingIgnoredDuringExecution == null || 
                    a.Spec.Template.Spec.Affinity.PodAffinity.PreferredDuringSchedulingIgnoredDuringExecution.All(PodAffinityPreferredTermOperatorsValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.PodAffinity")
                .WithMessage("The preferred pod affinity operators must be set to In, NotIn, Exists, DoesNotExist.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The required pod affinity terms are checked one by one through the term helpers,
            // unlike the single required node selector.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Affinity?.PodAffinity?.RequiredDuringSchedulingIgnoredDuringExecution == null || 
                             a.Spec.Template.Spec.Affinity.PodAffinity.RequiredDuringSchedulingIgnoredDuringExecution.All(PodAffinityRequiredTermKeysValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.PodAffinity")
                .WithMessage("The required pod affinity labels must consist of alphanumeric characters, '-', '_' or '.', and must start and end with an alphanumeric character.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // Required pod affinity is a plain list of terms with no weight, so this method has no
            // weight rule for it. Keys, values and operators each go through their own term
            // helper, applied to every element by All.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Affinity?.PodAffinity?.RequiredDuringSchedulingIgnoredDuringExecution == null || 
                             a.Spec.Template.Spec.Affinity.PodAffinity.RequiredDuringSchedulingIgnoredDuringExecution.All(PodAffinityRequiredTermValuesValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.PodAffinity")
                .WithMessage("The required pod affinity values must not be empty.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // A null required list skips the helper entirely. An empty list passes without calling
            // it, because All over no items is true.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Affinity?.PodAffinity?.RequiredDuringSchedulingIgnoredDuringExecution == null || 
                    a.Spec.Template.Spec.Affinity.PodAffinity.RequiredDuringSchedulingIgnoredDuringExecution.All(PodAffinityRequiredTermOperatorsValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.PodAffinity")
                .WithMessage("The required pod affinity operators must be set to In, NotIn, Exists, DoesNotExist.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // pod anti-affinity
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Affinity?.PodAntiAffinity?.PreferredDuringSchedulingIgnoredDuringExecution == null || 
                           a.Spec.Template.Spec.Affinity.PodAntiAffinity.PreferredDuringSchedulingIgnoredDuringExecution.All(affinity => affinity.WeightValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.PodAntiAffinity")
                .WithMessage("The preferred pod anti-affinity rules must have a weight between 1 and 100.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The anti-affinity rules mirror the pod affinity rules, but here even the preferred
            // key check goes through a helper, PodAntiAffinityPreferredTermKeysValid, rather than
            // an inline lambda. A change to how keys are judged has to be made in that helper and
            // in the pod affinity lambda to keep them consistent.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Affinity?.PodAntiAffinity?.PreferredDuringSchedulingIgnoredDuringExecution == null || 
                           a.Spec.Template.Spec.Affinity.PodAntiAffinity.PreferredDuringSchedulingIgnoredDuringExecution.All(PodAntiAffinityPreferredTermKeysValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.PodAntiAffinity")
                .WithMessage("The preferred pod anti-affinity labels must consist of alphanumeric characters, '-', '_' or '.', and must start and end with an alphanumeric character.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // This has the same shape as the key rule above: a null preferred list passes,
            // otherwise each term must satisfy PodAntiAffinityPreferredTermValuesValid.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Affinity?.PodAntiAffinity?.PreferredDuringSchedulingIgnoredDuringExecution == null || 
                           a.Spec.Template.Spec.Affinity.PodAntiAffinity.PreferredDuringSchedulingIgnoredDuringExecution.All(PodAntiAffinityPreferredTermValuesValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.PodAntiAffinity")
                .WithMessage("The preferred pod anti-affinity values must not be empty.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The message lists four operators, like the pod affinity ones. The helper, not this
            // text, sets what is accepted.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Affinity?.PodAntiAffinity?.PreferredDuringSchedulingIgnoredDuringExecution == null || 
                           a.Spec.Template.Spec.Affinity.PodAntiAffinity.PreferredDuringSchedulingIgnoredDuringExecution.All(PodAntiAffinityPreferredTermOperatorsValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.PodAntiAffinity")
                .WithMessage("The preferred pod anti-affinity operators must be set to In, NotIn, Exists, DoesNotExist.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);

            // The required anti-affinity keys are checked term by term through a method group,
            // matching the pod affinity form.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Affinity?.PodAntiAffinity?.RequiredDuringSchedulingIgnoredDuringExecution == null || 
                             a.Spec.Template.Spec.Affinity.PodAntiAffinity.RequiredDuringSchedulingIgnoredDuringExecution.All(PodAntiAffinityRequiredTermKeysValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.PodAntiAffinity")
                .WithMessage("The required pod anti-affinity labels must consist of alphanumeric characters, '-', '_' or '.', and must start and end with an alphanumeric character.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // Unlike its siblings, this passes the whole deployment to
            // ValidatePodAntiAffinityValues instead of applying a per-term helper through All. The
            // null test in front means the helper is called only when the required list exists.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Affinity?.PodAntiAffinity?.RequiredDuringSchedulingIgnoredDuringExecution == null || 
                           ValidatePodAntiAffinityValues(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.PodAntiAffinity")
                .WithMessage("The required pod anti-affinity values must not be empty.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // As with the values rule above, the whole deployment goes to
            // ValidatePodAntiAffinityOperators, which has to walk the required list itself. The
            // null test in front means that list exists when it is called.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Affinity?.PodAntiAffinity?.RequiredDuringSchedulingIgnoredDuringExecution == null || 
                           ValidatePodAntiAffinityOperators(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.PodAntiAffinity")
                .WithMessage("The required pod anti-affinity operators must be set to In, NotIn, Exists, DoesNotExist.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
                
            // container checks
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Volumes == null ||
                           ValidateNames(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container volume names must consist of lower case alphanumeric characters or '-', and must start and end with an alphanumeric character.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The pair holds both the deployment and whatever BuildConfigMap returns, which may be
            // null. The guard does not test the config map feature, so this rule runs for every
            // container step whose deployment was built. ValidateConfigMaps alone decides how a
            // missing config map is treated.
            validator.RuleFor(a => new DeploymentConfigMapPair(BuildDeployment(a.Properties), BuildConfigMap(a.Properties)))
                .Must(a => ValidateConfigMaps(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("The config map feature must not be left blank or disabled because a volume has been configured to reference it.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // Second config map check. Every item a volume selects must exist among the keys of
            // the configured config map. Both checks live in ValidateConfigMaps and ValidateKeys,
            // so a change to how volumes reference config maps must be made there, not here.
            validator.RuleFor(a => new DeploymentConfigMapPair(BuildDeployment(a.Properties), BuildConfigMap(a.Properties)))
                .Must(a => ValidateKeys(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("A volume has been defined with items that are not defined in the associated config map.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);

            // This is the secret counterpart of the config map rule, with the same guard. Whatever
            // BuildSecret returns, null included, reaches ValidateSecrets along with the
            // deployment.
            validator.RuleFor(a => new DeploymentSecretPair(BuildDeployment(a.Properties), BuildSecret(a.Properties)))
                .Must(a => ValidateSecrets(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("The secret feature must not be left blank or disabled because a volume has been configured to reference it.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // ValidateKeys is called here with a DeploymentSecretPair and two rules earlier with a
            // DeploymentConfigMapPair. The compiler picks which one runs from the argument's
            // static type, so the secret and config map key checks can differ even though they
            // share a name.
            validator.RuleFor(a => new DeploymentSecretPair(BuildDeployment(a.Properties), BuildSecret(a.Properties)))
                .Must(a => ValidateKeys(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("A volume has been defined with items that are not defined in the associated secret.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);

            // The liveness probe checks call named helpers, while the matching readiness checks
            // further down are written inline. A change to what a probe must contain has to be
            // made in both places to keep the two probe kinds in step. The Containers null test
            // short-circuits, so the helper is reached only when a list exists.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           ValidateProbeHasHandler(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container liveness probes must include either command, Http or socket check.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The readiness form of this check, further down, reads HttpGet.PortValid and skips
            // containers whose probe or Http check is absent. For liveness, that per-container
            // walk and the skipping are done inside the helper, and its result alone decides the
            // rule.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           ValidateProbeHttpGetPortIsStringOrNonZero(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container liveness Http probes must contain a port between 1 and 65535.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // Scheme checking for liveness probes is likewise left to one helper. The readiness
            // equivalent reads HttpGet.SchemeValid inline.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           ValidateProbeHttpGetSchemeIsValid(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container liveness Http probes must define a scheme that is either HTTP or HTTPS.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // A path of only spaces reads as null, so it is rejected like an empty or null path.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           ValidateProbeHttpGetPathIsNonZeroLength(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container liveness Http probes must contain a path.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // This is the socket counterpart of the liveness Http port rule. The readiness version
            // below reads TcpSocket.PortValid and skips probes without a socket check.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           ValidateProbeTcpSocketPortIsStringOrNonZero(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container liveness socket probes must contain a port between 1 and 65535.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The five liveness numeric rules each test one flag per container and skip containers
            // whose LivenessProbe is null. For example, with two containers, one without a probe
            // and one whose SuccessThresholdValid is false, the rule fails, because All needs
            // every container to pass.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.LivenessProbe == null || c.LivenessProbe.SuccessThresholdValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container liveness probe success threshold values must be numbers.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // This follows the same per-container pattern as the success threshold rule, reading
            // FailureThresholdValid. A container with no liveness probe passes.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.LivenessProbe == null || c.LivenessProbe.FailureThresholdValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container liveness probe failure threshold values must be numbers.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The initial delay is checked per container through its flag. Missing probes pass
            // through the `LivenessProbe == null` branch of `||`.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.LivenessProbe == null || c.LivenessProbe.InitialDelaySecondsValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container liveness probe initial delay values must be numbers.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The period is checked through PeriodSecondsValid. The short-circuit order matters:
            // the null test must stay on the left, or a container without a probe would be
            // dereferenced.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.LivenessProbe == null || c.LivenessProbe.PeriodSecondsValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container liveness probe period values must be numbers.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // This is the last of the liveness numeric flags. The timeout is judged by
            // TimeoutSecondsValid on each probe that exists.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.LivenessProbe == null || c.LivenessProbe.TimeoutSecondsValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container liveness probe timeout values must be numbers.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The readiness numeric rules repeat the liveness set field for field against
            // ReadinessProbe. A container with no readiness probe passes each of them.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.ReadinessProbe == null || c.ReadinessProbe.SuccessThresholdValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container readiness probe success threshold values must be numbers.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The readiness failure threshold is judged per container. A false flag on any single
            // container fails the whole rule.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.ReadinessProbe == null || c.ReadinessProbe.FailureThresholdValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container readiness probe failure threshold values must be numbers.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The readiness initial delay uses the same null-first short-circuit as its liveness
            // counterpart.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.ReadinessProbe == null || c.ReadinessProbe.InitialDelaySecondsValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container readiness probe initial delay values must be numbers.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The readiness period is checked through PeriodSecondsValid on each readiness probe
            // that is present.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.ReadinessProbe == null || c.ReadinessProbe.PeriodSecondsValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container readiness probe period values must be numbers.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The readiness timeout rule closes the readiness numeric set. It has the same null
            // handling as the other four.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.ReadinessProbe == null || c.ReadinessProbe.TimeoutSecondsValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container readiness probe timeout values must be numbers.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // A readiness probe passes if at least one of Exec, HttpGet or TcpSocket is set. A
            // probe with all three null fails, and a container with no readiness probe passes.
            // WithMessage comes before OverridePropertyName here, which changes neither the
            // message nor the key reported.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.ReadinessProbe == null || c.ReadinessProbe.Exec != null || c.ReadinessProbe.HttpGet != null || c.ReadinessProbe.TcpSocket != null))
                .WithMessage("All container readiness probes must include either command, Http or socket check.")
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The HttpGet null test keeps PortValid from being read on command or socket probes,
            // so only Http readiness probes are checked for a port.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.ReadinessProbe == null || c.ReadinessProbe.HttpGet == null || c.ReadinessProbe.HttpGet.PortValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container readiness Http probes must contain a port between 1 and 65535.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // As with the port rule, only probes that carry an Http check are tested. The scheme
            // is judged by SchemeValid on that check.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.ReadinessProbe == null || c.ReadinessProbe.HttpGet == null || c.ReadinessProbe.HttpGet.SchemeValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container readiness Http probes must define a scheme that is either HTTP or HTTPS.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // IsNullOrWhiteSpace rejects null, "" and "   ", so a path made only of spaces fails,
            // while "/healthz" passes. Probes without an Http check skip this test.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.ReadinessProbe == null || c.ReadinessProbe.HttpGet == null || !string.IsNullOrWhiteSpace(c.ReadinessProbe.HttpGet.Path)))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container readiness Http probes must contain a path.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // Socket readiness probes are checked for a port only when TcpSocket is set. A probe
            // that uses Exec or HttpGet passes.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.ReadinessProbe == null || c.ReadinessProbe.TcpSocket == null || c.ReadinessProbe.TcpSocket.PortValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container readiness socket probes must contain a port between 1 and 65535.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // This is the one container rule without the null shortcut, so a null Containers list
            // fails here, while every other container rule passes it. It tests only for null, so
            // an empty but non-null list passes this rule.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers != null)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage(deployment => "The deployment must define one or more containers (in addition to any init containers).")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // NameValid is applied to every container, and the message states that containers
            // must have names. That requirement is what this rule reports on.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.NameValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("The deployment containers must all have names, and must consist of lower case alphanumeric characters or '-', and must start and end with an alphanumeric character.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // Containers whose Ports list is null are skipped. Within a list, every port's
            // ContainerPortValueValid must hold, so one bad port on any container fails the rule.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.Ports == null || c.Ports.All(p => p.ContainerPortValueValid)))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("The deployment container ports must be numbers between 1 and 65535.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // Volume mounts are checked only on containers that have a VolumeMounts list. Each
            // mount's NameValid flag decides, and the first failure ends the All.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.VolumeMounts == null || c.VolumeMounts.All(p => p.NameValid)))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("The deployment container volume mounts must have a name.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The mount path is judged by MountPathValid on each mount. Containers without mounts
            // pass, and so do empty mount lists.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.VolumeMounts == null || c.VolumeMounts.All(p => p.MountPathValid)))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("The deployment container volume mounts must have a mount path, and it must not contain ':'.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);

            // Each mount's read-only value is checked through ReadOnlyValid, with the same null
            // and empty list handling as the two mount rules above.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.VolumeMounts == null || c.VolumeMounts.All(p => p.ReadOnlyValid)))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("The deployment container volume read only values must be true or false.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // Each resource kind and direction has its own helper. The regular expression quoted
            // in the message is message text only, so changing what a helper accepts means
            // updating these messages by hand as well.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           ValidateDeploymentResourceLimitsCpu(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container CPU resource limits must match the regular expression '^([+-]?[0-9.]+)([eEinumkKMGTP]*[-+]?[0-9]*)$' e.g. 200m, 0.1.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // Memory and ephemeral storage share one pattern,
            // ResourceValidation.QuantityRegex. "123Mi" is 123 with suffix Mi, and "1G" is 1
            // with suffix G.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           ValidateDeploymentResourceLimitsMemory(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container memory resource limits must match the regular expression '^([+-]?[0-9.]+)([eEinumkKMGTP]*[-+]?[0-9]*)$', e.g. 129M, 123Mi, 1G, 1Gi.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // Ephemeral storage limits reuse the message pattern of the memory rule. Their check
            // is still a separate helper, so the two can diverge if only one is edited.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           ValidateDeploymentResourceLimitsEphemeralStorage(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container ephemeral storage resource limits must match the regular expression '^([+-]?[0-9.]+)([eEinumkKMGTP]*[-+]?[0-9]*)$', e.g. 129M, 123Mi, 1G, 1Gi.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The CPU requests mirror the CPU limits rule above, with a request helper in place of
            // the limit helper.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           ValidateDeploymentResourceRequestsCpu(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container CPU resource requests must match the regular expression '^([+-]?[0-9.]+)([eEinumkKMGTP]*[-+]?[0-9]*)$' e.g. 200m, 0.1.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The memory requests pair with the memory limits rule, using the same message pattern
            // and a separate helper.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           ValidateDeploymentResourceRequestsMemory(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container memory resource requests must match the regular expression '^([+-]?[0-9.]+)([eEinumkKMGTP]*[-+]?[0-9]*)$', e.g. 129M, 123Mi, 1G, 1Gi.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The ephemeral storage requests rule is the last of the six resource rules. Each of
            // the six passes when Containers is null.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           ValidateDeploymentResourceRequestsEphemeralStorage(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container ephemeral storage resource requests must match the regular expression '^([+-]?[0-9.]+)([eEinumkKMGTP]*[-+]?[0-9]*)$', e.g. 129M, 123Mi, 1G, 1Gi.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);

            // A container with no SecurityContext passes through `?? true`. Only containers that
            // set a context have the flag consulted.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.SecurityContext?.AllowPrivilegeEscalationValid ?? true))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container security context allow privilege escalation values must be a boolean or variable.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The privileged flag uses the same `?? true` fallback as the rule above, so an absent
            // context is never reported.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.SecurityContext?.PrivilegedValid ?? true))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container security context privileged values must be a boolean or variable.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The run-as-non-root value is judged per container by RunAsNonRootValid when a
            // context exists.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.SecurityContext?.RunAsNonRootValid ?? true))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container security context run as non-root values must be a boolean or variable.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // Run-as-group is judged by RunAsGroupValid. The message expects an integer or a
            // variable, while the boolean rules above expect a boolean or a variable.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.SecurityContext?.RunAsGroupValid ?? true))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container security context run as group values must be an integer or variable.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // Run-as-user follows the run-as-group pattern, with the same null context fallback.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.SecurityContext?.RunAsUserValid ?? true))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container security context run as user values must be an integer or variable.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The read-only filesystem flag is the last container security check. All six report
            // under the shared Containers key.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.Containers == null ||
                           a.Spec.Template.Spec.Containers.All(c => c.SecurityContext?.ReadOnlyRootFilesystemValid ?? true))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.Containers")
                .WithMessage("All container security context read only filesystem values must be a boolean or variable.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // pod security
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.SecurityContext?.FsGroupValid ?? true)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.PodSecurityFsGroup")
                .WithMessage("Pod security FSGroup value must be an integer.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The pod-level security checks read the pod template's SecurityContext and each
            // report under its own PodSecurity key, unlike the container checks, which all share
            // the Containers key. A missing spec or context passes.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.SecurityContext?.RunAsGroupValid ?? true)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.PodSecurityRunAsGroup")
                .WithMessage("Pod security run as group id value must be an integer.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The pod run-as-user check follows the same pattern, with a null anywhere along the
            // chain treated as a pass.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.SecurityContext?.RunAsUserValid ?? true)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.PodSecurityRunAsUser")
                .WithMessage("Pod security run as user id value must be an integer.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);

            // Unlike the container-level message, this one does not mention variables. The flag,
            // not the text, decides whether a variable is accepted.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.SecurityContext?.RunAsNonRootValid ?? true)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.PodSecurityRunAsNonRoot")
                .WithMessage("Pod security run as non-root value must be an boolean.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // The supplemental groups are judged as a whole by SupplementalGroupsValid. According
            // to its message, a comma-separated list of integers is expected.
            validator.RuleFor(a => BuildDeployment(a.Properties))
                .Must(a => a.Spec?.Template?.Spec?.SecurityContext?.SupplementalGroupsValid ?? true)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.PodSecuritySupplementalGroups")
                .WithMessage("Pod security supplemental group value must be a comma separated list of integers.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && BuildDeployment(a.Properties) != null);
            
            // Service
            validator.RuleFor(a => BuildService(a.Properties))
                .Must(a => a.Metadata?.NameValid ?? false)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.ServiceName")
                .WithMessage("The service resource name must consist of lower case alphanumeric characters, '-' or '.', and must start and end with an alphanumeric character.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && FeatureEnabled(a, "Octopus.Features.KubernetesService") && BuildService(a.Properties) != null);
            
            // For the standalone service step, the service is required. A null service fails
            // through `a != null`, and a missing Metadata fails through `?? false`. The container
            // step's name rule just before this one runs only when the service feature is on and a
            // service was built.
            validator.RuleFor(a => BuildService(a.Properties))
                .Must(a => a != null && (a.Metadata?.NameValid ?? false))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.ServiceName")
                .WithMessage("The service resource name must consist of lower case alphanumeric characters, '-' or '.', and must start and end with an alphanumeric character.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployService");
            
            // The `a?.` chain lets a null service pass here, leaving the name rule above to report
            // it. Service labels are checked only for the standalone service step and reported
            // under the DeploymentLabels key.
            validator.RuleFor(a => BuildService(a.Properties))
                .Must(a => a?.Metadata?.LabelsValid ?? true)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.DeploymentLabels")
                .WithMessage("Service label names must consist of alphanumeric characters, '-', '_' or '.', and must start and end with an alphanumeric character, and values must be no more than 63 characters")
                .When(a => a.ActionType == "Octopus.KubernetesDeployService");
            
            // The selector labels are read from the service Spec. A null service or a null Spec
            // passes, and the rule applies only to the standalone service step.
            validator.RuleFor(a => BuildService(a.Properties))
                .Must(a => a?.Spec?.SelectorValid ?? true)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.SelectorLabels")
                .WithMessage("Service selector label names must consist of alphanumeric characters, '-', '_' or '.', and must start and end with an alphanumeric character, and values must be no more than 63 characters")
                .When(a => a.ActionType == "Octopus.KubernetesDeployService");
            
            // `&&` binds tighter than `||`, so this applies when the step is a container
            // deployment with the service feature on and a service built, or whenever the step
            // is a standalone service step. Adding a term without parentheses would change which
            // side it joins.
            validator.RuleFor(a => BuildService(a.Properties))
                .Must(a => a?.Metadata?.AnnotationsValid ?? true)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.LoadBalancerAnnotations")
                .WithMessage("Service annotation names must consist of alphanumeric characters, '-', '_' or '.', and must start and end with an alphanumeric character")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && FeatureEnabled(a, "Octopus.Features.KubernetesService") && BuildService(a.Properties) != null ||
                           a.ActionType == "Octopus.KubernetesDeployService");
            
            // For the container step the guard ensures a service was built, but for the standalone
            // step it does not, so ServiceHasPorts can receive null here. Its result for null
            // decides this rule for that step.
            validator.RuleFor(a => BuildService(a.Properties))
                .Must(a => ServiceHasPorts(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.ServicePorts")
                .WithMessage("There must be at least one service port exposed.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && FeatureEnabled(a, "Octopus.Features.KubernetesService") && BuildService(a.Properties) != null ||
                           a.ActionType == "Octopus.KubernetesDeployService");
            
            // Port numbers go through ValidateServicePorts with the same guard as the rule above.
            // For the standalone step the helper can also receive null here.
            validator.RuleFor(a => BuildService(a.Properties))
                .Must(a => ValidateServicePorts(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.ServicePorts")
                .WithMessage("The service ports must all be numbers between 1 and 65535.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && FeatureEnabled(a, "Octopus.Features.KubernetesService") && BuildService(a.Properties) != null ||
                           a.ActionType == "Octopus.KubernetesDeployService");
            
            // The port names are checked by ValidateServicePortNames, with the same guard and the
            // same possible null service.
            validator.RuleFor(a => BuildService(a.Properties))
                .Must(a => ValidateServicePortNames(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.ServicePorts")
                .WithMessage("The service ports must have names that consist of lower case alphanumeric characters or '-', and must start and end with an alphanumeric character.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && FeatureEnabled(a, "Octopus.Features.KubernetesService") && BuildService(a.Properties) != null ||
                           a.ActionType == "Octopus.KubernetesDeployService");
            
            // The node ports are checked separately from the main ports, under the same
            // ServicePorts key, so a failure here and one in the port rule produce two messages on
            // one field.
            validator.RuleFor(a => BuildService(a.Properties))
                .Must(a => ValidateServiceNodePorts(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.ServicePorts")
                .WithMessage("The service node ports must all be numbers between 1 and 65535.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && FeatureEnabled(a, "Octopus.Features.KubernetesService") && BuildService(a.Properties) != null ||
                           a.ActionType == "Octopus.KubernetesDeployService");
            
            // A new ServiceAndIngressChecks instance is created each time the predicate runs, and
            // it receives the built service, which may be null for the standalone step.
            validator.RuleFor(a => BuildService(a.Properties))
                .Must(a => new ServiceAndIngressChecks().AllServicePortsHaveValidTargetPort(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.ServicePorts")
                .WithMessage("The service target ports must all be numbers between 1 and 65535, or a port name.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && FeatureEnabled(a, "Octopus.Features.KubernetesService") && BuildService(a.Properties) != null ||
                           a.ActionType == "Octopus.KubernetesDeployService");
            
            // Ingress
            validator.RuleFor(a => BuildIngress(a.Properties))
                .Must(a => a.Metadata?.NameValid ?? false)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.IngressName")
                .WithMessage("The ingress resource name must consist of lower case alphanumeric characters, '-' or '.', and must start and end with an alphanumeric character.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && FeatureEnabled(a, "Octopus.Features.KubernetesIngress") && BuildIngress(a.Properties) != null);
            
            // This is the ingress counterpart of the standalone service name rule. A null ingress
            // or a missing Metadata fails when the step is the standalone ingress step.
            validator.RuleFor(a => BuildIngress(a.Properties))
                .Must(a => a != null && (a.Metadata?.NameValid ?? false))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.IngressName")
                .WithMessage("The ingress resource name must consist of lower case alphanumeric characters, '-' or '.', and must start and end with an alphanumeric character.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployIngress");
            
            // Only the standalone ingress step checks ingress labels. No rule in this method
            // checks them when the ingress comes from the container step's ingress feature.
            validator.RuleFor(a => BuildIngress(a.Properties))
                .Must(a => a?.Metadata?.LabelsValid ?? true)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.DeploymentLabels")
                .WithMessage("Ingress label names must consist of alphanumeric characters, '-', '_' or '.', and must start and end with an alphanumeric character, and values must be no more than 63 characters")
                .When(a => a.ActionType == "Octopus.KubernetesDeployIngress");
            
            // Annotations are checked for both step types through the `&&`-before-`||` guard. A
            // null ingress or null Metadata passes.
            validator.RuleFor(a => BuildIngress(a.Properties))
                .Must(a => a?.Metadata?.AnnotationsValid ?? true)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.IngressAnnotations")
                .WithMessage("Ingress annotation names must consist of alphanumeric characters, '-', '_' or '.', and must start and end with an alphanumeric character")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && FeatureEnabled(a, "Octopus.Features.KubernetesIngress") && BuildIngress(a.Properties) != null ||
                           a.ActionType == "Octopus.KubernetesDeployIngress");
            
            // The default backend checks run only for the standalone ingress step. A missing Spec
            // or Backend passes, so the absence of a default rule is left to the rule that
            // requires rules or a backend.
            validator.RuleFor(a => BuildIngress(a.Properties))
                .Must(a => a?.Spec?.Backend?.ServiceNameValid ?? true)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.DefaultRuleServiceName")
                .WithMessage("The ingress default service name must consist of lower case alphanumeric characters, '-' or '.', and must start and end with an alphanumeric character.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployIngress");
            
            // The default backend port is judged by ServicePortValid. A null at any level passes,
            // as in the name rule above.
            validator.RuleFor(a => BuildIngress(a.Properties))
                .Must(a => a?.Spec?.Backend?.ServicePortValid ?? true)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.DefaultRulePort")
                .WithMessage("The ingress default service port must be an integer between 1 and 65535, or a port name.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployIngress");
            
            // The path, port and host checks on ingress rules run for both step types. The
            // ServiceAndIngressChecks methods receive the built ingress, which may be null on the
            // standalone step.
            validator.RuleFor(a => BuildIngress(a.Properties))
                .Must(a => new ServiceAndIngressChecks().AllIngressPathsValid(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.IngressRules")
                .WithMessage("The ingress paths must be empty, or start with a '/'.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && FeatureEnabled(a, "Octopus.Features.KubernetesIngress")
                              && BuildIngress(a.Properties) != null || a.ActionType == "Octopus.KubernetesDeployIngress");
            
            // The service ports inside the ingress rules are checked by
            // AllIngressServicePortsValid under the same guard as the path rule.
            validator.RuleFor(a => BuildIngress(a.Properties))
                .Must(a => new ServiceAndIngressChecks().AllIngressServicePortsValid(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.IngressRules")
                .WithMessage("The ingress service ports must all be an integer between 1 and 65535, or a port name.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && FeatureEnabled(a, "Octopus.Features.KubernetesIngress")
                              && BuildIngress(a.Properties) != null || a.ActionType == "Octopus.KubernetesDeployIngress");
            
            // Service names inside the rules are checked only for the standalone ingress step. The
            // container step's ingress rules skip this check.
            validator.RuleFor(a => BuildIngress(a.Properties))
                .Must(a => new ServiceAndIngressChecks().AllIngressServiceNamesValid(a))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.IngressRules")
                .WithMessage("The ingress service name must consist of lower case alphanumeric characters, '-' or '.', and must start and end with an alphanumeric character.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployIngress");

            // A null rule list passes. Otherwise every rule's HostValid flag must hold, and the
            // first rule that fails ends the check.
            validator.RuleFor(a => BuildIngress(a.Properties))
                .Must(a => a?.Spec?.Rules == null || a.Spec.Rules.All(r => r.HostValid))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.IngressRules")
                .WithMessage("The ingress host must be empty, or a wildcard DNS-1123 sub-domain that starts with '*.', followed by a valid DNS sub-domain, which must consist of lower case alphanumeric characters, '-' or '.' and end with an alphanumeric character(e.g. '*.example.com'), or a a DNS-1123 sub-domain must consist of lower case alphanumeric characters, '-' or '.', and must start and end with an alphanumeric character. (e.g. example.com)")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && FeatureEnabled(a, "Octopus.Features.KubernetesIngress")
                                && BuildIngress(a.Properties) != null || a.ActionType == "Octopus.KubernetesDeployIngress");
            
            // This applies to the container step only. A null rule list fails through `?? false`,
            // and an empty one fails because Any on it is false.
            validator.RuleFor(a => BuildIngress(a.Properties))
                .Must(a => a?.Spec?.Rules?.Any() ?? false)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.IngressRules")
                .WithMessage("The ingress must define some host rules.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && FeatureEnabled(a, "Octopus.Features.KubernetesIngress")
                                && BuildIngress(a.Properties) != null);
            
            // Every rule needs at least one path. A null rule, a null Http or a null Paths yields
            // false. For example, rules for hostA with two paths and hostB with none fail on
            // hostB.
            validator.RuleFor(a => BuildIngress(a.Properties))
                .Must(a => a?.Spec?.Rules == null || a.Spec.Rules.All(r => r?.Http?.Paths?.Any() ?? false))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.IngressRules")
                .WithMessage("The ingress host rules must define at least one path.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && FeatureEnabled(a, "Octopus.Features.KubernetesIngress")
                                && BuildIngress(a.Properties) != null || a.ActionType == "Octopus.KubernetesDeployIngress");

            // For the standalone ingress, either a non-null Rules list or a Backend is enough. An
            // empty but non-null Rules list satisfies the Rules side here.
            validator.RuleFor(a => BuildIngress(a.Properties))
                .Must(a => a?.Spec?.Rules != null || a?.Spec?.Backend != null)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.IngressRules")
                .WithMessage("Either the default ingress rule must be defined, host rules must be defined, or both.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployIngress");

            // A null Rules list fails both this rule and the Any rule above, so two messages are
            // reported for the same gap. An empty list fails only the Any rule.
            validator.RuleFor(a => BuildIngress(a.Properties))
                .Must(a => a?.Spec?.Rules != null)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.IngressRules")
                .WithMessage("The Ingress requires host rules to be defined, or the Ingress feature must be left blank or be disabled.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && FeatureEnabled(a, "Octopus.Features.KubernetesIngress")
                                && BuildIngress(a.Properties) != null);

            // The service side of the pair is built only when the service feature is enabled, so a
            // service that is configured while the feature is off counts as absent and fails this
            // rule. The guard has already required a built ingress, so the outcome comes down to
            // whether the service side is non-null.
            validator.RuleFor(a => new IngressServicePair(BuildIngress(a.Properties), FeatureEnabled(a, "Octopus.Features.KubernetesService") ? BuildService(a.Properties) : null))
                .Must(a => a.Ingress == null || a.Service != null)
                .OverridePropertyName("Octopus.Action.KubernetesContainers.IngressRules")
                .WithMessage("The Ingress requires a Service to be defined.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployContainers" && FeatureEnabled(a, "Octopus.Features.KubernetesIngress")
                                && BuildIngress(a.Properties) != null);
            
            //Custom yaml
            validator.RuleFor(a => BuildCustomResource(a.Properties))
                .Must(a => a.All(r => r.TryGetValue("kind", out var kind) && kind is string && !string.IsNullOrWhiteSpace(kind.ToString()) &&
                                r.TryGetValue("metadata", out var metadata) && metadata is Dictionary<object,object> && (metadata as Dictionary<object,object>).TryGetValue("name", out var ymlDeploymentName) && ymlDeploymentName is string && !string.IsNullOrWhiteSpace(ymlDeploymentName.ToString())))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.CustomResourceYaml")
                .WithMessage("All custom resources must have a kind and metadata.name field.")
                .When(a => (a.ActionType == "Octopus.KubernetesDeployContainers" && FeatureEnabled(a, "Octopus.Features.KubernetesCustomResource") ||
                            a.ActionType == "Octopus.KubernetesDeployRawYaml") &&
                           a.Properties.TryGetValue("Octopus.Action.KubernetesContainers.CustomResourceYaml", out var yaml) && !string.IsNullOrEmpty(yaml) &&
                           !yaml.Contains("#{") && BuildCustomResource(a.Properties) != null);

            // This rule validates the raw property dictionary rather than a built model, and
            // applies only to the raw YAML step when ScriptSource equals the package value. If
            // ScriptSource is missing, TryGetValue returns false and the rule is skipped. With the
            // package source, a missing filename or one of "  " fails.
            validator.RuleFor(a => a.Properties)
                .Must(a => a.TryGetValue("Octopus.Action.KubernetesContainers.CustomResourceYamlFileName", out var fileName) && !string.IsNullOrWhiteSpace(fileName))
                .OverridePropertyName("Octopus.Action.KubernetesContainers.CustomResourceYamlFileName")
                .WithMessage("A filename must be specified when deploying resources from a package.")
                .When(a => a.ActionType == "Octopus.KubernetesDeployRawYaml" &&
                           a.Properties.TryGetValue(KnownVariables.Action.Script.ScriptSource, out var scriptSource) &&
                           scriptSource == KnownVariableValues.Action.Script.ScriptSource.Package);
        }
    }
}
