/*
 * Builds a fresh Autofac container holding KubernetesModule for every call, turns name/value pairs
 * into step variables, and drives validation, preparation, execution and the health check through
 * that container. Each entry point disposes its own container before returning. Context wraps the
 * variables in a VariableDictionary, adds an optional target type and uses cluster-a as the
 * machine name.
 */
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Newtonsoft.Json;
using Octopus.CoreUtilities;
using Octopus.Extensibility.Actions;
using Octopus.Extensibility.Actions.ActionHandlers;
using Octopus.Extensibility.Actions.CommandBuilders;
using Octopus.Extensibility.Actions.Extensions.Orchestration;
using Octopus.Extensibility.Actions.Variables;
using Octopus.Extensibility.Validation;
using Octopus.Kubernetes.Example;
using Xunit;

namespace Octopus.Kubernetes.Tests
{
    /// <summary>
    /// Joins the module as the example host does: validates a step through the registered
    /// validators and executes the handler whose Id is the action type.
    /// </summary>
    static class StepRunner
    {
        /// <summary>
        /// Prefix of the Kubernetes step's variable names; the test classes import it with using
        /// static.
        /// </summary>
        public const string K = "Octopus.Action.KubernetesContainers.";

        public static IContainer Container()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<KubernetesModule>();
            return builder.Build();
        }

        /// <summary>
        /// The deployment variables every step gets, plus the given ones.
        /// </summary>
        public static Dictionary<string, string> Step(params (string Name, object Value)[] variables)
        {
            // Fixed ids the tests depend on, e.g. Actions-3 appears lower-cased as actions-3 and
            // Deployments-12 as deployments-12.
            var step = new Dictionary<string, string>
            {
                { "Octopus.Project.Id", "Projects-7" }, { "Octopus.Action.Id", "Actions-3" }, { "Octopus.Step.Id", "Steps-3" },
                { "Octopus.Environment.Id", "Environments-2" }, { "Octopus.Deployment.Id", "Deployments-12" }
            };
            // Strings are kept as they are and anything else becomes JSON; assigning by index
            // means a later pair with the same name replaces an earlier one instead of throwing.
            foreach (var (name, value) in variables)
                step[name] = value as string ?? JsonConvert.SerializeObject(value);
            return step;
        }

        public static string[] Validate(string actionType, Dictionary<string, string> variables)
        {
            using var container = Container();
            // The messages are copied into an array before the container is disposed.
            return Program.Validate(container, actionType, variables).ToArray();
        }

        public static List<ValidationError> Prepare(string actionType, Dictionary<string, string> variables)
        {
            using var container = Container();
            return Program.Prepare(container, actionType, variables);
        }

        public static RunCalamariCommand Execute(string actionType, Dictionary<string, string> variables, string targetType = "Kubernetes")
        {
            using var container = Container();
            // Single throws unless exactly one registered handler has this Id.
            var handler = container.Resolve<IEnumerable<IActionHandler>>().Single(h => h.Id == actionType);
            // The handler's result is cast, so any other command type throws InvalidCastException.
            return (RunCalamariCommand)handler.Execute(Context(variables, targetType));
        }

        /// <summary>
        /// Validates and prepares the step, expecting no failure, then executes it on a Kubernetes target.
        /// </summary>
        public static RunCalamariCommand Run(string actionType, Dictionary<string, string> variables)
        {
            // A validation failure stops the test before preparation or execution.
            Assert.Empty(Validate(actionType, variables));
            Assert.Empty(Prepare(actionType, variables));
            return Execute(actionType, variables);
        }

        public static RunCalamariCommand HealthCheck(Dictionary<string, string> variables)
        {
            using var container = Container();
            // With no health check handler SomeOr gives null, and the next line then throws
            // NullReferenceException.
            var handler = container.Resolve<IDeploymentTargetTypesProvider>().HealthCheckActionHandlerForTargetType(DeploymentTargetType.Kubernetes).SomeOr(null);
            return (RunCalamariCommand)handler.Execute(Context(variables, "Kubernetes"));
        }

        /// <summary>
        /// A null target type gives None; otherwise the string is used for both constructor
        /// arguments.
        /// </summary>
        public static ActionHandlerContext Context(Dictionary<string, string> variables, string targetType) =>
            new ActionHandlerContext(new VariableDictionary(variables),
                targetType == null ? Maybe<DeploymentTargetType>.None : Maybe<DeploymentTargetType>.Some(new DeploymentTargetType(targetType, targetType)),
                Maybe<string>.Some("cluster-a"));

        /// <summary>
        /// Exact, case-sensitive name match; Single throws if the variable is absent or repeated.
        /// </summary>
        public static string Variable(this RunCalamariCommand command, string name) => command.Variables.Single(v => v.Name == name).Value;
    }
}
