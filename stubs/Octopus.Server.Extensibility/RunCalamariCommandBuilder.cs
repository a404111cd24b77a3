// Stand-in of the server's extension API: a command builder that records what a handler asks for; Execute() returns the record.
using System.Collections.Generic;
using Octopus.Extensibility.Actions.ActionHandlers;
using Octopus.Extensibility.Actions.Calamari;
using Octopus.Extensibility.Actions.DeploymentTool;

namespace Octopus.Extensibility.Actions.CommandBuilders
{
    public record CommandVariable(string Name, string Value, bool Sensitive);

    /// <summary>
    /// The Calamari command a handler built. Nothing runs it here: the target (and kubectl) is not
    /// part of the stand-in.
    /// </summary>
    public class RunCalamariCommand : IActionHandlerResult
    {
        public RunCalamariCommand(CalamariFlavour flavour, string command)
        {
            Flavour = flavour;
            Command = command;
        }

        public CalamariFlavour Flavour { get; }
        public string Command { get; }
        public List<KeyValuePair<string, string>> Arguments { get; } = new List<KeyValuePair<string, string>>();
        public List<IDeploymentTool> Tools { get; } = new List<IDeploymentTool>();
        public List<CommandVariable> Variables { get; } = new List<CommandVariable>();
        public Dictionary<string, string> DataFiles { get; } = new Dictionary<string, string>();
        public bool StagedPackage { get; set; }
    }

    public class RunCalamariCommandBuilder : IRunCalamariCommandBuilder
    {
        readonly RunCalamariCommand command;

        public RunCalamariCommandBuilder(CalamariFlavour flavour, string command)
        {
            this.command = new RunCalamariCommand(flavour, command);
        }

        public IRunCalamariCommandBuilder WithVariable(string name, string value, bool sensitive = false)
        {
            command.Variables.Add(new CommandVariable(name, value, sensitive));
            return this;
        }

        public IRunCalamariCommandBuilder WithVariable(string name, bool value) => WithVariable(name, value.ToString());

        public IRunCalamariCommandBuilder WithDataFileNoBom(string content, string fileName)
        {
            command.DataFiles[fileName] = content;
            return this;
        }

        public IRunCalamariCommandBuilder WithArgument(string name, string value)
        {
            command.Arguments.Add(new KeyValuePair<string, string>(name, value));
            return this;
        }

        public IRunCalamariCommandBuilder WithTool(IDeploymentTool tool)
        {
            command.Tools.Add(tool);
            return this;
        }

        public IRunCalamariCommandBuilder WithStagedPackageArgument()
        {
            command.StagedPackage = true;
            return this;
        }

        public IActionHandlerResult Execute() => command;
    }
}
