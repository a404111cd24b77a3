// Stand-in of the server's extension API: step validation, cloud templates and metadata.
using System;
using System.Collections.Generic;
using FluentValidation;
using Octopus.Extensibility.Validation;
using Octopus.Server.Extensibility.Extensions.Conventions;

namespace Octopus.Extensibility.Actions.ActionHandlers.Validation
{
    public interface IDeploymentActionValidator
    {
        void AddDeploymentValidationRule(AbstractValidator<DeploymentActionValidationContext> validator);
        void Validate(DeploymentActionValidationContext context);
        bool Validate(IDeploymentPreparation context, IDeploymentValidationResult actionValidation);
        IEnumerable<ValidationError> Validate(ManifestFileContent content);
    }

    /// <summary>
    /// Manifest files by name, each holding one or more YAML documents.
    /// </summary>
    public class ManifestFileContent
    {
        public ManifestFileContent(IDictionary<string, string> files)
        {
            Files = files;
        }

        public IDictionary<string, string> Files { get; }
    }

    public class DeploymentActionValidationContext
    {
        public DeploymentActionValidationContext(string actionType, IReadOnlyDictionary<string, string> properties)
        {
            ActionType = actionType;
            Properties = properties;
        }

        public string ActionType { get; set; }
        public IReadOnlyDictionary<string, string> Properties { get; set; }

        /// <summary>
        /// The step being validated, read from ActionType and Properties as they are now.
        /// </summary>
        public DeploymentAction Action => new DeploymentAction(ActionType, Properties);

        /// <summary>
        /// The messages the ValidateIf chains have recorded, in the order they were found.
        /// </summary>
        public IList<string> Errors { get; } = new List<string>();

        /// <summary>
        /// Starts a chain of checks, each a condition that is true when the step is invalid. The
        /// chain stops at the first condition that holds and records its message, so later
        /// conditions may rely on the earlier ones having been false.
        /// </summary>
        public DeploymentActionValidationChain ValidateIf(Func<bool> isInvalid, string message)
        {
            return new DeploymentActionValidationChain(this).AndAlso(isInvalid, message);
        }
    }

    public class DeploymentAction
    {
        public DeploymentAction(string actionType, IReadOnlyDictionary<string, string> properties)
        {
            ActionType = actionType;
            Properties = properties;
        }

        public string ActionType { get; }
        public IReadOnlyDictionary<string, string> Properties { get; }
    }

    public class DeploymentActionValidationChain
    {
        readonly DeploymentActionValidationContext context;
        bool failed;

        public DeploymentActionValidationChain(DeploymentActionValidationContext context)
        {
            this.context = context;
        }

        public DeploymentActionValidationChain AndAlso(Func<bool> isInvalid, string message)
        {
            if (!failed && isInvalid())
            {
                failed = true;
                context.Errors.Add(message);
            }

            return this;
        }
    }
}

namespace Octopus.Extensibility.Actions.ActionHandlers.Validation.Messages
{
    public static class KnownFeatures
    {
        public const string KubernetesSecret = "Octopus.Features.KubernetesSecret";
        public const string KubernetesConfigMap = "Octopus.Features.KubernetesConfigMap";
    }
}

namespace Octopus.Extensibility.Actions.CloudTemplates
{
    using Octopus.Server.Extensibility.Metadata;

    public interface ICanParseCloudTemplate
    {
        string[] ValidProviderIdentifiers { get; }
        string SupportedTemplateFormat { get; }
        Metadata ParseTypes(string template);
        object ParseModel(string template);
    }

    public abstract class CloudTemplateHandlerBase : ICanParseCloudTemplate
    {
        protected CloudTemplateHandlerBase(TemplateFormatIdentifier templateFormatIdentifier)
        {
            TemplateFormatIdentifier = templateFormatIdentifier;
        }

        protected TemplateFormatIdentifier TemplateFormatIdentifier { get; }
        public abstract string[] ValidProviderIdentifiers { get; }
        public abstract string SupportedTemplateFormat { get; }
        public abstract Metadata ParseTypes(string template);
        public abstract object ParseModel(string template);
    }

    public class TemplateFormatIdentifier
    {
    }

    public static class TemplateFormat
    {
        public const string Yaml = "Yaml";
    }
}

namespace Octopus.Server.Extensibility.Metadata
{
    public class Metadata
    {
    }
}
