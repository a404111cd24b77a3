// Stand-in of the server's extension API: step validation, cloud templates and metadata.
using System.Collections.Generic;
using FluentValidation;

namespace Octopus.Extensibility.Actions.ActionHandlers.Validation
{
    public interface IDeploymentActionValidator
    {
        void AddDeploymentValidationRule(AbstractValidator<DeploymentActionValidationContext> validator);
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
