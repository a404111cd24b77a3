/*
 * Checks connectivity to a Kubernetes target by giving Calamari a small inline script, in
 * PowerShell and Bash forms, that prints a message and runs kubectl version --short with the
 * Kubernetes tools and arguments applied. The handler is internal, is hidden from the step picker,
 * and runs neither in the target machine's context nor on a deployment target.
 */
using Octopus.Extensibility.Actions.ActionHandlers;
using Octopus.Extensibility.Actions;

namespace Octopus.Kubernetes.ActionHandler
{
    class KubernetesHealthCheckActionHandler : KubernetesBaseActionHandler, IActionHandler
    {
        public string Id => "Octopus.HealthCheck.Kubernetes";
        public string Name => "Run a health check on a Kubernetes target";
        public string Description => "Runs kubectl to check the health of a Kubernetes target";

        public bool ShowInStepTemplatePickerUI => false;
        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => false;
        public bool CanRunOnDeploymentTarget => false;
        public IActionHandlerResult Execute(IActionHanderContext context)
        {
            // The PowerShell body uses CRLF line breaks, while the Bash body uses LF and starts
            // with a shebang line.
            return context.RunCalamariCommand(GetCalamariFlavour(context), KnownCalamariCommands.RunScript)
                .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.PowerShell),
                    "Write-Host kubectl version to test connectivity\r\nkubectl version --short")
                .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.Bash),
                    "#!/bin/bash\necho kubectl version to test connectivity\nkubectl version --short")
                .WithKubernetesTools(context).WithKubernetesArguments(context)
                .Execute();
        }
    }
}
