/*
 * Runs Kubernetes steps locally through an Autofac container built from KubernetesModule. Without
 * arguments it lists the registered handlers, template parsers and target types. With a step file,
 * Validate and Prepare both use RawYaml to decide whether a raw YAML step's resources are also
 * checked, and any failure or error ends the run with exit code 1 before a handler runs. The
 * handler's result is read as a RunCalamariCommand and printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac;
using FluentValidation;
using Newtonsoft.Json;
using Octopus.CoreUtilities;
using Octopus.Extensibility.Actions;
using Octopus.Extensibility.Actions.ActionHandlers;
using Octopus.Extensibility.Actions.ActionHandlers.Validation;
using Octopus.Extensibility.Actions.CloudTemplates;
using Octopus.Extensibility.Actions.CommandBuilders;
using Octopus.Extensibility.Actions.Extensions.Orchestration;
using Octopus.Extensibility.Actions.Variables;
using Octopus.Extensibility.Validation;
using Octopus.Server.Extensibility.Extensions.Conventions;

namespace Octopus.Kubernetes.Example
{
    /// <summary>
    /// Does the server's part for one step file: validates the step, prepares the deployment and
    /// checks its manifest files, runs its handler (or the target's health check when the step has
    /// no action type) and prints the command it built.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The shape of the JSON step file; Variables starts empty, so a file that leaves it out
        /// still gives a dictionary.
        /// </summary>
        class Step
        {
            public string ActionType { get; set; }
            public string TargetType { get; set; }
            public string TargetName { get; set; }
            public Dictionary<string, string> Variables { get; set; } = new Dictionary<string, string>();
        }

        public static int Main(string[] args)
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<KubernetesModule>();
            using var container = builder.Build();
            var providers = container.Resolve<IEnumerable<IDeploymentTargetTypesProvider>>().ToList();
            if (args.Length == 0)
            {
                container.Resolve<IEnumerable<IActionHandler>>().ToList().ForEach(h => Console.WriteLine($"Handler: {h.Id} ({h.Name})"));
                container.Resolve<IEnumerable<ICanParseCloudTemplate>>().ToList().ForEach(t => Console.WriteLine($"Template parser: {string.Join(", ", t.ValidProviderIdentifiers)} ({t.SupportedTemplateFormat})"));
                providers.SelectMany(p => p.DeploymentTargetTypes).ToList().ForEach(t => Console.WriteLine($"Target type: {t.Id} ({t.Name})"));
                return 0;
            }

            var step = JsonConvert.DeserializeObject<Step>(File.ReadAllText(args[0]));
            // A type id that no provider declares still gets a DeploymentTargetType, with the id
            // used as its name too; a step with no TargetType gives null.
            var targetType = step.TargetType == null ? null : providers.SelectMany(p => p.DeploymentTargetTypes).FirstOrDefault(t => t.Id == step.TargetType) ?? new DeploymentTargetType(step.TargetType, step.TargetType);
            IActionHandler handler;
            if (step.ActionType == null)
            {
                // SomeOr(null) turns each provider's None into null, so the first provider that
                // has a health check handler is used; with no target type there is none.
                handler = targetType == null ? null : providers.Select(p => p.HealthCheckActionHandlerForTargetType(targetType).SomeOr(null)).FirstOrDefault(h => h != null);
                if (handler == null)
                    return Fail($"No health check for the target type {step.TargetType ?? "<none>"}.");
            }
            else
            {
                // Rule failures are printed, and they stop the run before preparation.
                var failures = Validate(container, step.ActionType, step.Variables);
                failures.ForEach(Console.WriteLine);
                if (failures.Any())
                    return 1;

                // The deployment is prepared, then the step's manifest files are checked, before the handler runs.
                var errors = Prepare(container, step.ActionType, step.Variables);
                errors.ForEach(Console.WriteLine);
                if (errors.Any())
                    return 1;

                // Handlers are matched by exact, case-sensitive id.
                handler = container.Resolve<IEnumerable<IActionHandler>>().FirstOrDefault(h => h.Id == step.ActionType);
                if (handler == null)
                    return Fail($"No handler for the action type {step.ActionType}.");
            }

            // An absent target type or target name becomes None rather than null.
            var context = new ActionHandlerContext(new VariableDictionary(step.Variables),
                targetType == null ? Maybe<DeploymentTargetType>.None : Maybe<DeploymentTargetType>.Some(targetType),
                step.TargetName == null ? Maybe<string>.None : Maybe<string>.Some(step.TargetName));
            RunCalamariCommand command;
            try
            {
                // Only KnownDeploymentFailureException, InvalidOperationException and exceptions
                // of exactly type Exception become a printed failure; any other exception
                // propagates out of Main.
                command = (RunCalamariCommand)handler.Execute(context);
            }
            catch (Exception e) when (e is KnownDeploymentFailureException || e is InvalidOperationException || e.GetType() == typeof(Exception))
            {
                return Fail(e.Message);
            }

            Console.WriteLine($"Flavour: {command.Flavour}");
            Console.WriteLine($"Command: {command.Command}");
            command.Arguments.ForEach(a => Console.WriteLine($"Argument: {a.Key} = {a.Value}"));
            command.Tools.ForEach(t => Console.WriteLine($"Tool: {t}"));
            // Sensitive variable values are masked in the output.
            command.Variables.ForEach(v => Console.WriteLine($"Variable: {v.Name} = {(v.Sensitive ? "********" : v.Value)}"));
            Console.WriteLine($"Staged package: {command.StagedPackage}");
            foreach (var file in command.DataFiles)
            {
                Console.WriteLine($"File: {file.Key}");
                Console.WriteLine(file.Value);
            }

            return 0;
        }

        /// <summary>
        /// Step validation: the rules' failures as "Property: message", then the messages the
        /// validators record on a raw YAML step.
        /// </summary>
        public static List<string> Validate(IContainer container, string actionType, Dictionary<string, string> variables)
        {
            // Each validator adds its rules to one shared InlineValidator, so a single Validate
            // call runs all of the rules.
            var validators = container.Resolve<IEnumerable<IDeploymentActionValidator>>().ToList();
            var validator = new InlineValidator<DeploymentActionValidationContext>();
            validators.ForEach(v => v.AddDeploymentValidationRule(validator));
            var validation = new DeploymentActionValidationContext(actionType, variables);
            var failures = validator.Validate(validation).Errors.Select(f => $"{f.PropertyName}: {f.ErrorMessage}").ToList();
            // Each validator's own Validate runs on the context only for a raw YAML step; whatever
            // messages the context holds are then appended after the rule failures.
            if (RawYaml(actionType, variables) != null)
                validators.ForEach(v => v.Validate(validation));
            failures.AddRange(validation.Errors);
            return failures;
        }

        /// <summary>
        /// Deployment preparation, then the raw YAML step's manifest file: the errors recorded.
        /// </summary>
        public static List<ValidationError> Prepare(IContainer container, string actionType, Dictionary<string, string> variables)
        {
            var validators = container.Resolve<IEnumerable<IDeploymentActionValidator>>().ToList();
            var prepared = new DeploymentValidationResult();
            // All validators record their errors into one shared result.
            validators.ForEach(v => v.Validate(new DeploymentPreparation(variables), prepared));
            var errors = prepared.Errors.ToList();
            // RawYaml returns "" rather than null when the YAML variable is missing, so an empty
            // manifest is still checked for a raw YAML step.
            var yaml = RawYaml(actionType, variables);
            // The YAML is wrapped as a single manifest file named customresource.yml, and each
            // validator's errors for it are appended.
            if (yaml != null)
                validators.ForEach(v => errors.AddRange(v.Validate(new ManifestFileContent(new Dictionary<string, string> { { "customresource.yml", yaml } }))));
            return errors;
        }

        /// <summary>
        /// The YAML of a raw YAML step that carries it (not one that deploys a package's files): the
        /// resources that step validation reads, and the step's one manifest file.
        /// </summary>
        static string RawYaml(string actionType, Dictionary<string, string> variables) =>
            actionType == "Octopus.KubernetesDeployRawYaml" && variables.GetValueOrDefault(KnownVariables.Action.Script.ScriptSource) != KnownVariableValues.Action.Script.ScriptSource.Package
                ? variables.GetValueOrDefault(KnownVariables.Actions.KubernetesContainers.CustomResourceYaml) ?? ""
                : null;

        static int Fail(string message)
        {
            // Failures are written to standard output, not standard error, and give exit code 1.
            Console.WriteLine(message);
            return 1;
        }
    }
}
