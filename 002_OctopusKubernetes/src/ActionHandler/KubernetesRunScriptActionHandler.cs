/*
 * Runs a user's kubectl script through Calamari with the Kubernetes tools and arguments applied.
 * Execute first rejects raw scripts, then non-Kubernetes targets, and only then builds the
 * run-script command. No script body is set here; when the script source is a package, the staged
 * package path is added as an argument.
 */
using System;
using Octopus.Extensibility.Actions.ActionHandlers;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Extensibility.Actions;

namespace Octopus.Kubernetes.ActionHandler
{
    // ReSharper disable once UnusedMember.Global
    public class KubernetesRunScriptActionHandler : KubernetesBaseActionHandler, IActionHandler
    {
        public string Id => "Octopus.KubernetesRunScript";
        public string Name => "Run a kubectl CLI Script";
        public string Description => "Runs a custom script with the Kubernetes kubectl context pre-set";
        public bool ShowInStepTemplatePickerUI => true;
        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;
        public bool CanRunOnDeploymentTarget => false;
        
        public IActionHandlerResult Execute(IActionHanderContext context)
        {
            // This check comes first, so a raw-script step fails with this error even on a
            // non-Kubernetes target; GetFlag treats an unset flag as false.
            if (context.Variables.GetFlag(KnownVariables.UseRawScript, false))
            {
                throw new InvalidOperationException("Kubernetes steps do not support raw scripts");
            }

            // SelectValueOr defaults to false, so a target with no known type is rejected as well.
            if (context.DeploymentTargetType.SelectValueOr(d => DeploymentTargetType.Kubernetes.Equals(d), false) == false)
            {
                throw new KnownDeploymentFailureException("The machine " + context.DeploymentTargetName.SomeOr("<unknown>") + " will not be deployed to because it is not an " + DeploymentTargetType.Kubernetes.Name + " target.");
            }

            var runCalamariCommandBuilder = context.RunCalamariCommand(GetCalamariFlavour(context),
                KnownCalamariCommands.RunScript).WithKubernetesTools(context).WithKubernetesArguments(context);
            
            // The source is compared case-insensitively, so any casing of the package value takes
            // this branch, and any other value leaves the command without a package argument.
            if (KnownVariableValues.Action.Script.ScriptSource.Package.Equals(
                context.Variables.Get(KnownVariables.Action.Script.ScriptSource),
                StringComparison.OrdinalIgnoreCase))
            {
                // Inject package path to file path argument
                runCalamariCommandBuilder.WithStagedPackageArgument();
            }
            
            return runCalamariCommandBuilder.Execute();
        }
    }
}
