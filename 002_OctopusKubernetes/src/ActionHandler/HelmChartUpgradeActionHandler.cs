/*
 * Runs the helm-upgrade step. It rejects any deployment target that is not a Kubernetes target. It
 * then builds a Calamari helm-upgrade command, adds the Kubernetes arguments and the staged
 * package to it, and executes it. The base class picks the Calamari flavour from the account type.
 */
using System;
using Octopus.CoreUtilities;
using Octopus.Extensibility.Actions;
using Octopus.Extensibility.Actions.ActionHandlers;

namespace Octopus.Kubernetes.ActionHandler
{
    public class HelmChartUpgradeActionHandler : KubernetesBaseActionHandler, IActionHandler
    {
        public string Id => "Octopus.HelmChartUpgrade";
        public string Name => "Run a Helm Update";
        public string Description => "Installs a Helm Chart";
        public bool ShowInStepTemplatePickerUI => true;

        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;
        public bool CanRunOnDeploymentTarget => false;

        public IActionHandlerResult Execute(IActionHanderContext context)
        {
            // SelectValueOr falls back to false, so a target with no type set is rejected the same
            // way as a target of another type.
            if (!context.DeploymentTargetType.SelectValueOr(d => DeploymentTargetType.Kubernetes.Equals(d), false))
            {
                // A known deployment failure names the target, or uses <unknown> when no target
                // name is set.
                throw new KnownDeploymentFailureException("The machine " + context.DeploymentTargetName.SomeOr("<unknown>") +
                                                          " will not be deployed to because it is not an " + DeploymentTargetType.Kubernetes.Name + " target.");
            }

            return context.RunCalamariCommand(GetCalamariFlavour(context), "helm-upgrade")
                .WithKubernetesArguments(context)
                .WithStagedPackageArgument()
                .Execute();
        }
    }
}
