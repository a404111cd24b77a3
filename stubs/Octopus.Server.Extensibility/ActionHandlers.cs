// Stand-in of the server's extension API: the action handler contract, the Calamari command builder and its tools, and the step variables.
using System;
using Octopus.CoreUtilities;
using Octopus.Extensibility.Actions.Calamari;
using Octopus.Extensibility.Actions.CommandBuilders;
using Octopus.Extensibility.Actions.DeploymentTool;
using Octopus.Extensibility.Actions.Variables;

namespace Octopus.Extensibility.Actions.ActionHandlers
{
    public interface IActionHandler
    {
        string Id { get; }
        string Name { get; }
        string Description { get; }
        bool ShowInStepTemplatePickerUI { get; }
        bool WhenInAChildStepRunInTheContextOfTheTargetMachine { get; }
        bool CanRunOnDeploymentTarget { get; }
        IActionHandlerResult Execute(IActionHanderContext context);
    }

    public interface IActionHanderContext
    {
        IActionAndTargetScopedVariables Variables { get; }
        Maybe<DeploymentTargetType> DeploymentTargetType { get; }
        Maybe<string> DeploymentTargetName { get; }
        IRunCalamariCommandBuilder RunCalamariCommand(CalamariFlavour flavour, string command);
    }

    public interface IActionHandlerResult
    {
    }
}

namespace Octopus.Extensibility.Actions.CommandBuilders
{
    public interface IRunCalamariCommandBuilder
    {
        IRunCalamariCommandBuilder WithVariable(string name, string value, bool sensitive = false);
        IRunCalamariCommandBuilder WithVariable(string name, bool value);
        IRunCalamariCommandBuilder WithDataFileNoBom(string content, string fileName);
        IRunCalamariCommandBuilder WithArgument(string name, string value);
        IRunCalamariCommandBuilder WithTool(IDeploymentTool tool);
        IRunCalamariCommandBuilder WithStagedPackageArgument();
        Octopus.Extensibility.Actions.ActionHandlers.IActionHandlerResult Execute();
    }
}

namespace Octopus.Extensibility.Actions.Calamari
{
    public enum CalamariFlavour
    {
        Calamari,
        CalamariAzure
    }

    public static class CalamariExtensions
    {
        public const string Azure = "Calamari.Azure";
        public const string Aws = "Calamari.Aws";
    }
}

namespace Octopus.Extensibility.Actions.DeploymentTool
{
    public interface IDeploymentTool
    {
        string Id { get; }
    }

    public class InPathDeploymentTool : IDeploymentTool
    {
        public InPathDeploymentTool(string id, string subFolder)
        {
            Id = id;
            SubFolder = subFolder;
        }

        public string Id { get; }
        public string SubFolder { get; }
        public override string ToString() => $"{Id} (on the path: {SubFolder})";
    }

    public class BoostrapperModuleDeploymentTool : IDeploymentTool
    {
        public BoostrapperModuleDeploymentTool(string id, string[] modulePaths)
        {
            Id = id;
            ModulePaths = modulePaths;
        }

        public string Id { get; }
        public string[] ModulePaths { get; }
        public override string ToString() => $"{Id} (modules: {string.Join(", ", ModulePaths)})";
    }
}

namespace Octopus.Extensibility.Actions.Variables
{
    public interface IImmutableVariableDictionary
    {
        string Get(string name);
        string EvaluateIgnoringErrors(string expression);
    }

    public interface IActionAndTargetScopedVariables : IImmutableVariableDictionary
    {
        string Get(string name, string defaultValue);
        string GetRaw(string name);
        bool GetFlag(string name, bool defaultValue);
    }
}

namespace Octopus.Extensibility.Actions.Extensions.Orchestration
{
    using Octopus.Extensibility.Actions.ActionHandlers;

    public interface IDeploymentTargetTypesProvider
    {
        DeploymentTargetType[] DeploymentTargetTypes { get; }
        Maybe<IActionHandler> HealthCheckActionHandlerForTargetType(DeploymentTargetType deploymentTargetType);
    }
}

namespace Octopus.Extensibility.Actions.Extensions.SafeParameterParsing
{
    // The plug-in imports this namespace but calls nothing in it.
    public static class SafeParameterParsingExtensions
    {
    }
}

namespace Octopus.Server.Extensibility.HostServices.Infrastructure
{
    using System.Collections.Generic;

    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }
}
