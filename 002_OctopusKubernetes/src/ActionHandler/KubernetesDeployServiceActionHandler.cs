/*
 * Deploys a Kubernetes service built from step variables. Execute rejects targets that are not
 * Kubernetes, then passes the service name, load balancer annotations, ports, type, cluster IP,
 * load balancer IP, labels and a selector decoded from JSON into Service.BuildService. RunCommand
 * creates a Calamari run-script command that carries the PowerShell and Bash deployment scripts
 * and enables variable substitution across .yml files. When a service was built, it attaches that
 * service as a YAML data file, and then it executes the command.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Extensibility.Actions.ActionHandlers;
using Octopus.Extensibility.Actions.CommandBuilders;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Extensibility.Actions;
using Octopus.Kubernetes.Resources;
using Octopus.Kubernetes.Resources.Service;
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.ActionHandler
{
    // ReSharper disable once UnusedMember.Global
    public class KubernetesDeployServiceActionHandler : KubernetesBaseActionHandler, IActionHandler
    {
        public string Id => "Octopus.KubernetesDeployService";
        public string Name => "Deploy Kubernetes service resource";
        public string Description => "Deploys a service resource to a Kubernetes cluster";
        public bool ShowInStepTemplatePickerUI => true;
        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;
        public bool CanRunOnDeploymentTarget => false;

        public IActionHandlerResult Execute(IActionHanderContext context)
        {
            // A missing target type counts as not Kubernetes, because SelectValueOr defaults to
            // false.
            if (context.DeploymentTargetType.SelectValueOr(d => DeploymentTargetType.Kubernetes
                                                          .Equals(d), false) == false)
            {
                throw new KnownDeploymentFailureException(
                    "The machine " + context.DeploymentTargetName.SomeOr("<unknown>") +
                    " will not be deployed to because it is not an " + DeploymentTargetType.Kubernetes.Name + " target.");
            }

            var service = Service.BuildService(
                serviceName: context.Variables.Get("Octopus.Action.KubernetesContainers.ServiceName"),
                serviceAnnotations: context.Variables.Get("Octopus.Action.KubernetesContainers.LoadBalancerAnnotations"),
                ports: context.Variables.Get("Octopus.Action.KubernetesContainers.ServicePorts"),
                type: context.Variables.Get("Octopus.Action.KubernetesContainers.ServiceType"),
                clusterIp: context.Variables.Get("Octopus.Action.KubernetesContainers.ServiceClusterIp"),
                loadBalancerIp: context.Variables.Get("Octopus.Action.KubernetesContainers.ServiceLoadBalancerIp"),
                labels: GetLabels(context),
                selector: JsonConvert.DeserializeObject<Dictionary<string, string>>(context.Variables.Get("Octopus.Action.KubernetesContainers.SelectorLabels").GetJsonObject()));
            
            return RunCommand(context, service);
        }

        IActionHandlerResult RunCommand(IActionHanderContext context, Service service)
        {
            var commandBuilder = context.RunCalamariCommand(GetCalamariFlavour(context), KnownCalamariCommands.RunScript)
                .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.PowerShell), LoadScript("KubernetesDeployment.ps1"))
                .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.Bash), LoadScript("KubernetesDeployment.sh"))
                .WithVariable(KnownVariables.Action.SubstituteInFiles.Enabled, true)
                .WithVariable(KnownVariables.Action.SubstituteInFiles.Targets, "**/*.yml")
                .WithKubernetesTools(context).WithKubernetesArguments(context);
            
            // With a null service no file is attached, yet the deployment scripts still run.
            if (service != null)
            {
                // The serializer is created with omitNullsAndEmptyCollections set to false before
                // the service is written under ServiceFileName without a byte-order mark.
                commandBuilder.WithDataFileNoBom(GenerateSerializer(omitNullsAndEmptyCollections: false).Serialize(service), ServiceFileName);
            }
            
            return commandBuilder.Execute();
        }
    }
}
