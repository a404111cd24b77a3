/*
 * Offers Kubernetes as the only deployment target type of this provider and supplies its health
 * check handler. The injected factory is called on each request for the Kubernetes target type.
 * Any other type gets None.
 */
using System;
using Octopus.CoreUtilities;
using Octopus.Extensibility.Actions;
using Octopus.Extensibility.Actions.ActionHandlers;
using Octopus.Extensibility.Actions.Extensions.Orchestration;
using Octopus.Kubernetes.ActionHandler;

namespace Octopus.Kubernetes.Provider
{
    class KubernetesTargetTypesProvider : IDeploymentTargetTypesProvider
    {
        readonly Func<KubernetesHealthCheckActionHandler> kubernetesHealthCheckFactory;

        public KubernetesTargetTypesProvider(Func<KubernetesHealthCheckActionHandler> kubernetesHealthCheckFactory)
        {
            this.kubernetesHealthCheckFactory = kubernetesHealthCheckFactory;
        }

        public DeploymentTargetType[] DeploymentTargetTypes => new[]
        {
            DeploymentTargetType.Kubernetes

        };

        public Maybe<IActionHandler> HealthCheckActionHandlerForTargetType(DeploymentTargetType deploymentTargetType)
        {
            if (deploymentTargetType == DeploymentTargetType.Kubernetes)
            {
                return Maybe<IActionHandler>.Some(kubernetesHealthCheckFactory());
            }

            return Maybe<IActionHandler>.None;
        }
    }
}
