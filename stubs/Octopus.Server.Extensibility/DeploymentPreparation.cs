// Stand-in of the server's extension API: a prepared deployment, its indexed variables, and the errors a deployment validation records.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Octopus.Extensibility.Actions.Session;
using Octopus.Extensibility.Validation;

namespace Octopus.Extensibility.Actions.Session
{
    public interface IDeploymentVariables
    {
        IEnumerable<IndexedVariable> GetIndexed(string collectionName);
    }

    /// <summary>
    /// One entry of an indexed collection: the variable "Collection[index]" holds its value and
    /// "Collection[index].Kind" its kind.
    /// </summary>
    public class IndexedVariable
    {
        public IndexedVariable(string index, string kind, string value)
        {
            Index = index;
            Kind = kind;
            Value = value;
        }

        public string Index { get; }
        public string Kind { get; }
        public string Value { get; }

        /// <summary>
        /// True when the value is blank or an empty object ("{}").
        /// </summary>
        public bool IsBlankObject() => string.IsNullOrWhiteSpace(Value) || Value.Trim() == "{}";
    }

    public class DeploymentVariables : IDeploymentVariables
    {
        readonly IDictionary<string, string> variables;

        public DeploymentVariables(IDictionary<string, string> variables)
        {
            this.variables = variables;
        }

        public IEnumerable<IndexedVariable> GetIndexed(string collectionName)
        {
            var entry = new Regex("^" + Regex.Escape(collectionName) + @"\[([^\]]+)\]$");
            return variables.Select(v => entry.Match(v.Key))
                .Where(m => m.Success)
                .Select(m => m.Groups[1].Value)
                .Select(index => new IndexedVariable(index,
                    variables.TryGetValue($"{collectionName}[{index}].Kind", out var kind) ? kind : null,
                    variables[$"{collectionName}[{index}]"]))
                .ToList();
        }
    }
}

namespace Octopus.Server.Extensibility.Extensions.Conventions
{
    public interface IDeploymentPreparation
    {
        IDeploymentVariables Variables { get; }
    }

    public class DeploymentPreparation : IDeploymentPreparation
    {
        public DeploymentPreparation(IDictionary<string, string> variables)
        {
            Variables = new DeploymentVariables(variables);
        }

        public IDeploymentVariables Variables { get; }
    }
}

namespace Octopus.Extensibility.Actions.ActionHandlers.Validation
{
    public interface IDeploymentValidationResult
    {
        void RecordError(string code, string message);
    }

    public class DeploymentValidationResult : IDeploymentValidationResult
    {
        public IList<ValidationError> Errors { get; } = new List<ValidationError>();

        public void RecordError(string code, string message) => Errors.Add(new ValidationError(code, message));
    }
}

namespace Octopus.Extensibility.Validation
{
    public class ValidationError
    {
        public ValidationError(string code, string message)
        {
            Code = code;
            Message = message;
        }

        public string Code { get; }
        public string Message { get; }

        public override string ToString() => $"{Code}: {Message}";
    }
}
