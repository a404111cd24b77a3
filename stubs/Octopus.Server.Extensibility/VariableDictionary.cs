// Stand-in of the server's extension API: step variables over a dictionary, where #{Name} references to known variables are replaced and the rest stays as written.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Octopus.Extensibility.Actions.Variables
{
    public class VariableDictionary : IActionAndTargetScopedVariables
    {
        const int MaxDepth = 10;
        static readonly Regex Reference = new Regex(@"#\{([^{}]+)\}");
        readonly Dictionary<string, string> variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public VariableDictionary(IDictionary<string, string> variables = null)
        {
            foreach (var variable in variables ?? new Dictionary<string, string>())
            {
                this.variables[variable.Key] = variable.Value;
            }
        }

        public string Get(string name) => variables.TryGetValue(name, out var value) ? EvaluateIgnoringErrors(value) : null;

        public string Get(string name, string defaultValue) => variables.ContainsKey(name) ? Get(name) : EvaluateIgnoringErrors(defaultValue);

        public string GetRaw(string name) => variables.TryGetValue(name, out var value) ? value : null;

        public bool GetFlag(string name, bool defaultValue) => bool.TryParse(Get(name), out var flag) ? flag : defaultValue;

        public string EvaluateIgnoringErrors(string expression) => Evaluate(expression, 0);

        string Evaluate(string expression, int depth)
        {
            if (expression == null || depth > MaxDepth)
                return expression;

            // Only a plain known name is replaced; filters such as "#{X | ToLower}" and unknown
            // names are left for the target to evaluate.
            return Reference.Replace(expression, match =>
                variables.TryGetValue(match.Groups[1].Value.Trim(), out var value) ? Evaluate(value, depth + 1) : match.Value);
        }
    }
}
