/*
 * Deploys a generic Kubernetes secret. Execute rejects targets that are not Kubernetes, then
 * builds the secret from a name and a JSON dictionary of values read with GetRaw. RunCommand sends
 * it to Calamari together with the shared deployment scripts. No serialized resource is attached;
 * instead the command carries the secret name, the labels as JSON, a flag that enables the secret,
 * and data files for the values. Each value is also added as its own command variable, and file
 * substitution is not enabled here.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Extensibility.Actions.ActionHandlers;
using Octopus.Extensibility.Actions.CommandBuilders;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Extensibility.Actions;
using Octopus.Kubernetes.Resources;
using Octopus.Server.Extensibility.HostServices.Infrastructure;

namespace Octopus.Kubernetes.ActionHandler
{
    // ReSharper disable once UnusedMember.Global
    public class KubernetesDeploySecretActionHandler : KubernetesBaseActionHandler, IActionHandler
    {
        public string Id => "Octopus.KubernetesDeploySecret";
        public string Name => "Deploy Kubernetes secret resource";
        public string Description => "Deploys an secret resource to a Kubernetes cluster";
        public bool ShowInStepTemplatePickerUI => true;
        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;
        public bool CanRunOnDeploymentTarget => false;

        public IActionHandlerResult Execute(IActionHanderContext context)
        {
            if (context.DeploymentTargetType.SelectValueOr(d => DeploymentTargetType.Kubernetes
                    .Equals(d), false) == false)
            {
                throw new KnownDeploymentFailureException(
                    "The machine " + context.DeploymentTargetName.SomeOr("<unknown>") +
                    " will not be deployed to because it is not an " + DeploymentTargetType.Kubernetes.Name + " target.");
            }

            var secret = Secret.BuildGenericSecret(
                context.Variables.Get("Octopus.Action.KubernetesContainers.SecretName"),
                context.Variables.GetRaw("Octopus.Action.KubernetesContainers.SecretValues").DeserializeJsonDictionary(context.Variables),
                null);
            return RunCommand(context, secret);
        }

        IActionHandlerResult RunCommand(IActionHanderContext context, Secret secret)
        {
            var commandBuilder = context.RunCalamariCommand(GetCalamariFlavour(context), KnownCalamariCommands.RunScript)
                .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.PowerShell), LoadScript("KubernetesDeployment.ps1"))
                .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.Bash), LoadScript("KubernetesDeployment.sh"))
                .WithVariable("Octopus.Action.KubernetesContainers.ComputedSecretName", context.Variables.Get("Octopus.Action.KubernetesContainers.SecretName"))
                .WithVariable("Octopus.Action.KubernetesContainers.ComputedLabels", JsonConvert.SerializeObject(GetLabels(context)))
                .WithVariable("Octopus.Action.KubernetesContainers.KubernetesSecretEnabled", bool.TrueString)
                .WithKubernetesTools(context).WithKubernetesArguments(context);
            
            // A null secret or null data falls back to an empty dictionary, so
            // BuildSecretDataFiles always receives a non-null collection.
            BuildSecretDataFiles(secret?.Data ?? new Dictionary<string, string>(), commandBuilder);
            // Each entry is added as a variable named by its key, with the third argument set to
            // true; null data adds nothing here.
            secret?.Data?.ForEach((secretValue) =>
                commandBuilder.WithVariable(secretValue.Key, secretValue.Value, true));
            
            return commandBuilder.Execute();
        }
    }
}
