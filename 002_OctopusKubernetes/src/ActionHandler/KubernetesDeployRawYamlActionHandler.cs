/*
 * Deploys user-supplied Kubernetes YAML through a Calamari run-script command that carries the
 * shared PowerShell and Bash deployment scripts with file substitution enabled. Unlike the other
 * deploy handlers here, it performs no target-type check and allows running on a deployment
 * target. The YAML comes either from a staged package, where substitution targets the file name
 * the user gave, or from an inline variable that is parsed into custom resources with the step
 * labels and written to a generated file.
 */
using System;
using System.Linq;
using Octopus.Extensibility.Actions.ActionHandlers;
using Octopus.CoreUtilities.Extensions;
using Octopus.Extensibility.Actions;
using Octopus.Kubernetes.Resources.CustomResource;

namespace Octopus.Kubernetes.ActionHandler
{
    // ReSharper disable once UnusedMember.Global
    public class KubernetesDeployRawYamlActionHandler : KubernetesBaseActionHandler, IActionHandler
    {
        public string Id => "Octopus.KubernetesDeployRawYaml";
        public string Name => "Deploy raw Kubernetes YAML";
        public string Description => "Deploy raw YAML Kubernetes resources";
        public bool ShowInStepTemplatePickerUI => true;
        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;
        public bool CanRunOnDeploymentTarget => true;

        public IActionHandlerResult Execute(IActionHanderContext context)
        {
            var commandBuilder = context.RunCalamariCommand(GetCalamariFlavour(context), KnownCalamariCommands.RunScript)
                .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.PowerShell), LoadScript("KubernetesDeployment.ps1"))
                .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.Bash), LoadScript("KubernetesDeployment.sh"))
                .WithVariable(KnownVariables.Action.SubstituteInFiles.Enabled, true)
                .WithKubernetesTools(context).WithKubernetesArguments(context);
            
            // Only an exact match on the package value takes this branch, so any other source,
            // including an unset one, is treated as inline YAML.
            if (context.Variables.Get(KnownVariables.Action.Script.ScriptSource) == KnownVariableValues.Action.Script.ScriptSource.Package)
            {
                commandBuilder
                    .WithVariable(KnownVariables.Action.SubstituteInFiles.Targets, context.Variables.Get("Octopus.Action.KubernetesContainers.CustomResourceYamlFileName"))
                    .WithStagedPackageArgument();
            }
            else
            {
                var customResources = CustomResource.BuildCustomResource(
                        context.Variables.Get("Octopus.Action.KubernetesContainers.CustomResourceYaml"),
                        GetLabels(context),
                        namespaceOverride: null)
                    .ToList();
                
                // The file name variable is overwritten with the generated file's name, so both
                // branches give the command the same variable naming the YAML file, and
                // substitution then covers every .yml file.
                commandBuilder.WithVariable("Octopus.Action.KubernetesContainers.CustomResourceYamlFileName", CustomResourceFileName)
                    .WithVariable(KnownVariables.Action.SubstituteInFiles.Targets, "**/*.yml")
                    .WithDataFileNoBom(BuildYaml(customResources.ToArray()), CustomResourceFileName);
            }

            return commandBuilder.Execute();
        }
    }
}
