/*
 * Predicates that check a Kubernetes deployment and service assembled from action properties. Each
 * check walks a null-conditional chain down to containers or service ports and combines their
 * precomputed validity flags with All. A missing level anywhere in the chain is treated as valid
 * through ?? true. Most container checks come in pairs: a Deployment overload that passes only
 * when every container passes, and a Container overload applying the same rule to one container.
 * ShouldValidateService decides whether the service checks apply at all.
 */
using System.Linq;
using Octopus.Extensibility.Actions;
using Octopus.Extensibility.Actions.ActionHandlers.Validation;
using Octopus.Kubernetes.Resources.Deployment;
using Octopus.Kubernetes.Resources.Service;

namespace Octopus.Kubernetes
{
    partial class KubernetesValidation : IDeploymentActionValidator
    {
        /// <summary>
        /// All conditions short-circuit left to right, so BuildService only runs when the action
        /// type matches exactly and the feature list names the service feature. The list is split
        /// on ',' with no trimming, so "X,Octopus.Features.KubernetesService" matches while "X,
        /// Octopus.Features.KubernetesService" yields " Octopus.Features.KubernetesService" and
        /// does not. A missing or null features property returns false.
        /// </summary>
        static bool ShouldValidateService(DeploymentActionValidationContext context)
        {
            return context.ActionType == "Octopus.KubernetesDeployContainers" &&
                   context.Properties.TryGetValue(KnownVariables.Action.EnabledFeatures, out var enabledFeatures) &&
                   enabledFeatures != null &&
                   enabledFeatures.Split(',').Contains("Octopus.Features.KubernetesService") &&
                   BuildService(context.Properties) != null;
        }

        /// <summary>
        /// A null at any step from Spec to Containers gives true, as does an empty container list.
        /// A container with no VolumeMounts counts as valid, so only mounts actually present can
        /// fail MountPathValid.
        /// </summary>
        static bool ValidateDeploymentVolumeMountsPath(Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Containers?
                .All(container =>
                {
                    return container.VolumeMounts?.All(v => v.MountPathValid) ?? true;
                }) ?? true;
        }

        /// <summary>
        /// Same mount-path rule as the Deployment overload, for one container; null VolumeMounts
        /// passes.
        /// </summary>
        static bool ValidateDeploymentVolumeMountsPath(Container deploymentContainer)
        {
            return deploymentContainer.VolumeMounts?.All(v => v.MountPathValid) ?? true;
        }

        /// <summary>
        /// Mirrors the mount-path check but reads ReadOnlyValid on each mount; absent containers or
        /// mounts pass.
        /// </summary>
        static bool ValidateDeploymentVolumeMountsReadOnly(Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Containers?
                .All(container =>
                {
                    return container.VolumeMounts?.All(v => v.ReadOnlyValid) ?? true;
                }) ?? true;
        }

        /// <summary>
        /// Single-container form of the read-only mount check; null VolumeMounts passes.
        /// </summary>
        static bool ValidateDeploymentVolumeMountsReadOnly(Container deploymentContainer)
        {
            return deploymentContainer.VolumeMounts?.All(v => v.ReadOnlyValid) ?? true;
        }

        /// <summary>
        /// A container whose Resources or Requests is null passes, so only a declared request can
        /// fail. The CPU rule itself lives in CpuValid; this method only aggregates it.
        /// </summary>
        static bool ValidateDeploymentResourceRequestsCpu(Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Containers?
                .All(container => container.Resources?.Requests?.CpuValid ?? true) ?? true;
        }

        static bool ValidateDeploymentResourceRequestsCpu(Container deploymentContainer)
        {
            return deploymentContainer.Resources?.Requests?.CpuValid ?? true;
        }

        /// <summary>
        /// Same aggregation as the CPU request check, over MemoryValid.
        /// </summary>
        static bool ValidateDeploymentResourceRequestsMemory(Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Containers?
                .All(container => container.Resources?.Requests?.MemoryValid ?? true) ?? true;
        }

        static bool ValidateDeploymentResourceRequestsMemory(Container deploymentContainer)
        {
            return deploymentContainer.Resources?.Requests?.MemoryValid ?? true;
        }

        static bool ValidateDeploymentResourceRequestsEphemeralStorage(Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Containers?
                .All(container => container.Resources?.Requests?.EphemeralStorageValid ?? true) ?? true;
        }

        static bool ValidateDeploymentResourceRequestsEphemeralStorage(Container deploymentContainer)
        {
            return deploymentContainer.Resources?.Requests?.EphemeralStorageValid ?? true;
        }

        /// <summary>
        /// Same shape as the request checks but reads Limits, so requests and limits are validated
        /// independently and a container may pass one and fail the other.
        /// </summary>
        static bool ValidateDeploymentResourceLimitsCpu(Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Containers?
                .All(container => container.Resources?.Limits?.CpuValid ?? true) ?? true;
        }

        static bool ValidateDeploymentResourceLimitsCpu(Container deploymentContainer)
        {
            return deploymentContainer.Resources?.Limits?.CpuValid ?? true;
        }

        static bool ValidateDeploymentResourceLimitsMemory(Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Containers?
                .All(container => container.Resources?.Limits?.MemoryValid ?? true) ?? true;
        }

        static bool ValidateDeploymentResourceLimitsMemory(Container deploymentContainer)
        {
            return deploymentContainer.Resources?.Limits?.MemoryValid ?? true;
        }

        static bool ValidateDeploymentResourceLimitsEphemeralStorage(Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Containers?
                .All(container => container.Resources?.Limits?.EphemeralStorageValid ?? true) ?? true;
        }

        static bool ValidateDeploymentResourceLimitsEphemeralStorage(Container deploymentContainer)
        {
            return deploymentContainer.Resources?.Limits?.EphemeralStorageValid ?? true;
        }

        /// <summary>
        /// A container without a SecurityContext passes every security-context check below; only
        /// fields of a present context can fail.
        /// </summary>
        static bool ValidateDeploymentSecurityContextAllowPrivilegeEscalation(Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Containers?
                .All(container => container.SecurityContext?.AllowPrivilegeEscalationValid ?? true) 
                   ?? true;
        }

        /// <summary>
        /// One-container form; a null SecurityContext passes.
        /// </summary>
        static bool ValidateDeploymentSecurityContextAllowPrivilegeEscalation(Container deploymentContainer)
        {
            return deploymentContainer.SecurityContext?.AllowPrivilegeEscalationValid ?? true;
        }

        static bool ValidateDeploymentSecurityContextPrivileged(Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Containers?
                .All(container => container.SecurityContext?.PrivilegedValid ?? true) ?? true;
        }

        static bool ValidateDeploymentSecurityContextPrivileged(Container deploymentContainer)
        {
            return deploymentContainer.SecurityContext?.PrivilegedValid ?? true;
        }

        static bool ValidateDeploymentSecurityContextRunAsNonRoot(Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Containers?
                .All(container => container.SecurityContext?.RunAsNonRootValid ?? true) ?? true;
        }

        static bool ValidateDeploymentSecurityContextRunAsNonRoot(Container deploymentContainer)
        {
            return deploymentContainer.SecurityContext?.RunAsNonRootValid ?? true;
        }

        static bool ValidateDeploymentSecurityContextRunAsGroup(Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Containers?
                .All(container => container.SecurityContext?.RunAsGroupValid ?? true) ?? true;
        }

        static bool ValidateDeploymentSecurityContextRunAsGroup(Container deploymentContainer)
        {
            return deploymentContainer.SecurityContext?.RunAsGroupValid ?? true;
        }

        static bool ValidateDeploymentSecurityContextRunAsUser(Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Containers?
                .All(container => container.SecurityContext?.RunAsUserValid ?? true) ?? true;
        }

        static bool ValidateDeploymentSecurityContextRunAsUser(Container deploymentContainer)
        {
            return deploymentContainer.SecurityContext?.RunAsUserValid ?? true;
        }

        static bool ValidateDeploymentSecurityContextReadOnlyRootFilesystem(Deployment deployment)
        {
            return deployment.Spec?.Template?.Spec?.Containers?
                .All(container => container.SecurityContext?.ReadOnlyRootFilesystemValid ?? true) ?? true;
        }

        static bool ValidateDeploymentSecurityContextReadOnlyRootFilesystem(Container deploymentContainer)
        {
            return deploymentContainer.SecurityContext?.ReadOnlyRootFilesystemValid ?? true;
        }

        /// <summary>
        /// Unlike the other service checks, a null service, spec or port list yields false here,
        /// because the count falls back to 0. A missing port list therefore passes
        /// ValidateServicePorts yet fails this check. Count() enumerates the whole sequence.
        /// </summary>
        static bool ServiceHasPorts(Service? service)
        {
            return (service?.Spec?.Ports?.Count() ?? 0) != 0;
        }

        /// <summary>
        /// Null service, spec or ports give true; an empty port list is also true, so emptiness
        /// must be caught by ServiceHasPorts.
        /// </summary>
        static bool ValidateServicePorts(Service? service)
        {
            return service?.Spec?.Ports?
                       .All(p => p.PortValid) ?? true;
        }

        /// <summary>
        /// Same null and empty handling as ValidateServicePorts, aggregating NameValid.
        /// </summary>
        static bool ValidateServicePortNames(Service? service)
        {
            return service?.Spec?.Ports?
                       .All(p => p.NameValid) ?? true;
        }

        /// <summary>
        /// Aggregates NodePortValid on the same terms; a null chain or empty list passes.
        /// </summary>
        static bool ValidateServiceNodePorts(Service? service)
        {
            return service?.Spec?.Ports?
                       .All(p => p.NodePortValid) ?? true;
        }
    }
}
