// Stand-in of the server's extension API: the context a handler runs in, over the step variables and the deployment target.
using Octopus.CoreUtilities;
using Octopus.Extensibility.Actions.Calamari;
using Octopus.Extensibility.Actions.CommandBuilders;
using Octopus.Extensibility.Actions.Variables;

namespace Octopus.Extensibility.Actions.ActionHandlers
{
    public class ActionHandlerContext : IActionHanderContext
    {
        public ActionHandlerContext(IActionAndTargetScopedVariables variables, Maybe<DeploymentTargetType> deploymentTargetType, Maybe<string> deploymentTargetName)
        {
            Variables = variables;
            DeploymentTargetType = deploymentTargetType;
            DeploymentTargetName = deploymentTargetName;
        }

        public IActionAndTargetScopedVariables Variables { get; }
        public Maybe<DeploymentTargetType> DeploymentTargetType { get; }
        public Maybe<string> DeploymentTargetName { get; }

        public IRunCalamariCommandBuilder RunCalamariCommand(CalamariFlavour flavour, string command) => new RunCalamariCommandBuilder(flavour, command);
    }
}
