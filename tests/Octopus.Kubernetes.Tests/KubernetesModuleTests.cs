using System.Collections.Generic;
using System.Linq;
using Autofac;
using Octopus.CoreUtilities;
using Octopus.Extensibility.Actions;
using Octopus.Extensibility.Actions.ActionHandlers;
using Octopus.Extensibility.Actions.Calamari;
using Octopus.Extensibility.Actions.CommandBuilders;
using Octopus.Extensibility.Actions.Variables;
using Xunit;

namespace Octopus.Kubernetes.Tests
{
    public class KubernetesModuleTests
    {
        [Fact]
        public void HealthCheckHandlerFromTheModuleBuildsTheKubectlVersionScript()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<KubernetesModule>();
            using var container = builder.Build();
            var handler = container.Resolve<IEnumerable<IActionHandler>>().Single(h => h.Id == "Octopus.HealthCheck.Kubernetes");
            var variables = new VariableDictionary(new Dictionary<string, string>
            {
                { KnownVariables.Account.AccountType, KnownVariableValues.Account.AccountType.AzureServicePrincipal }
            });
            var context = new ActionHandlerContext(variables, Maybe<DeploymentTargetType>.Some(DeploymentTargetType.Kubernetes), Maybe<string>.Some("cluster"));

            var command = Assert.IsType<RunCalamariCommand>(handler.Execute(context));

            Assert.Equal(CalamariFlavour.CalamariAzure, command.Flavour);
            Assert.Equal(KnownCalamariCommands.RunScript, command.Command);
            Assert.Equal(new[]
            {
                new CommandVariable("Octopus.Action.Script.ScriptBody[PowerShell]", "Write-Host kubectl version to test connectivity\r\nkubectl version --short", false),
                new CommandVariable("Octopus.Action.Script.ScriptBody[Bash]", "#!/bin/bash\necho kubectl version to test connectivity\nkubectl version --short", false)
            }, command.Variables);
            Assert.Equal(new[] { "Octopus.Dependencies.AzureCLI", "Octopus.Dependencies.AzureCmdlets" }, command.Tools.Select(t => t.Id));
            Assert.Equal(new[] { new KeyValuePair<string, string>("extensions", CalamariExtensions.Azure) }, command.Arguments);
            Assert.Empty(command.DataFiles);
            Assert.False(command.StagedPackage);
        }
    }
}
