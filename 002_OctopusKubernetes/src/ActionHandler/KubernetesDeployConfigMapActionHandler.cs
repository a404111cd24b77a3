/*
 * Deploys a Kubernetes config map by running the Kubernetes deployment script through Calamari.
 * Execute rejects targets that are not Kubernetes, then RunCommand builds the command. The command
 * carries PowerShell and Bash script bodies, the config map name, the labels as JSON and a flag
 * enabling the config map. Tools and extension arguments come from KubernetesBuilderExtensions.
 * Config map values are then attached as data files before the command executes.
 */
using System;
using Newtonsoft.Json;
using Octopus.CoreUtilities;
using Octopus.Extensibility.Actions;
using Octopus.Extensibility.Actions.ActionHandlers;
using Octopus.Extensibility.Actions.Variables;
using Octopus.Kubernetes.Resources;

namespace Octopus.Kubernetes.ActionHandler
{
    public class KubernetesDeployConfigMapActionHandler : KubernetesBaseActionHandler, IActionHandler
    {
        public string Id => "Octopus.KubernetesDeployConfigMap";
        public string Name => "Deploy Kubernetes config map resource";
        public string Description => "Deploys an config map resource to a Kubernetes cluster";
        public bool ShowInStepTemplatePickerUI => true;
        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;
        public bool CanRunOnDeploymentTarget => false;

        public IActionHandlerResult Execute(IActionHanderContext context)
        {
            // A missing target type falls back to false, so targets of unknown type are rejected
            // too; a missing target name shows as "<unknown>" in the message.
            if (!context.DeploymentTargetType.SelectValueOr(d => DeploymentTargetType.Kubernetes.Equals(d), false))
                throw new KnownDeploymentFailureException("The machine " + context.DeploymentTargetName.SomeOr("<unknown>") + " will not be deployed to because it is not an " +
                                                          DeploymentTargetType.Kubernetes.Name + " target.");

            return RunCommand(context);
        }

        private IActionHandlerResult RunCommand(IActionHanderContext context)
        {
            // Flavour, script loading and labels come from inherited helpers, and the trailing
            // extension calls add Azure or AWS setup based on the account type.
            var builder = context.RunCalamariCommand(GetCalamariFlavour(context), KnownCalamariCommands.RunScript)
                .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.PowerShell), LoadScript("KubernetesDeployment.ps1"), false)
                .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.Bash), LoadScript("KubernetesDeployment.sh"), false)
                .WithVariable("Octopus.Action.KubernetesContainers.ComputedConfigMapName", context.Variables.Get("Octopus.Action.KubernetesContainers.ConfigMapName"), false)
                .WithVariable("Octopus.Action.KubernetesContainers.ComputedLabels", JsonConvert.SerializeObject(GetLabels(context)), false)
                .WithVariable("Octopus.Action.KubernetesContainers.KubernetesConfigMapEnabled", bool.TrueString, false)
                .WithKubernetesTools(context)
                .WithKubernetesArguments(context);

            // The values are read raw and handed, together with the variables, to the JSON
            // dictionary deserializer.
            var configMapDataFiles = context.Variables.GetRaw("Octopus.Action.KubernetesContainers.ConfigMapValues").DeserializeJsonDictionary(context.Variables);
            // This adds the entries to the already built command, so it must run before Execute.
            BuildConfigMapDataFiles(configMapDataFiles, builder);
            
            return builder.Execute();
        }
    }
}
