/*
 * Adds account-dependent Kubernetes setup to a Calamari command builder, keyed on the account type
 * variable in the action context. Azure service principal accounts get the Azure extension
 * argument plus Azure CLI and cmdlet tools. AWS accounts get only the AWS extension argument. Any
 * other type leaves the builder unchanged. Both methods return the same builder, so they chain.
 */
using Octopus.Extensibility.Actions;
using Octopus.Extensibility.Actions.ActionHandlers;
using Octopus.Extensibility.Actions.Calamari;
using Octopus.Extensibility.Actions.CommandBuilders;
using Octopus.Extensibility.Actions.DeploymentTool;

namespace Octopus.Kubernetes.ActionHandler
{
    public static class KubernetesBuilderExtensions
    {
        public static IRunCalamariCommandBuilder WithKubernetesArguments(this IRunCalamariCommandBuilder builder,
            IActionHanderContext context)
        {
            // Both checks compare the same account type value, so at most one extension argument
            // is added, and any other account type adds none.
            if (context.Variables.Get(KnownVariables.Account.AccountType) == KnownVariableValues.Account.AccountType.AzureServicePrincipal)
                builder.WithArgument("extensions", CalamariExtensions.Azure);

            if (context.Variables.Get(KnownVariables.Account.AccountType) == KnownVariableValues.Account.AccountType.AmazonWebServicesAccount)
                builder.WithArgument("extensions", CalamariExtensions.Aws);

            return builder;
        }

        public static IRunCalamariCommandBuilder WithKubernetesTools(this IRunCalamariCommandBuilder builder,
            IActionHanderContext context)
        {
            // Only Azure service principal accounts get tools here: the Azure CLI placed on the
            // path, and the Azure cmdlets as a bootstrapper module with the listed folders; AWS
            // accounts get no tools from this method.
            if (context.Variables.Get(KnownVariables.Account.AccountType) == KnownVariableValues.Account.AccountType.AzureServicePrincipal)
                builder
                    .WithTool(
                        new InPathDeploymentTool("Octopus.Dependencies.AzureCLI", "AzureCLI\\wbin"))
                    .WithTool(
                        new BoostrapperModuleDeploymentTool("Octopus.Dependencies.AzureCmdlets",
                            new[]
                            {
                                "Powershell\\Azure.Storage\\4.2.1",
                                "Powershell\\Azure\\5.1.2",
                                "Powershell"
                            }));

            return builder;
        }
    }
}
