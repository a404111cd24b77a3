using System.Collections.Generic;
using System.Linq;
using Octopus.Kubernetes.Resources.Deployment;

namespace Octopus.Kubernetes.Resources.Convert
{
    /// <summary>
    /// Label syntax checks. A key may carry a prefix ("example.com/app"); each part must match
    /// the label key pattern. Variable references pass, as in the model's own checks.
    /// </summary>
    public static class KeyValidationHelper
    {
        public static bool LabelSelectorIsValid(LabelSelectorRequirement requirement)
        {
            return requirement.KeyValid && requirement.OperatorValid && requirement.ValuesValid;
        }

        public static bool TopologyKeyIsValid(string topologyKey)
        {
            return !string.IsNullOrWhiteSpace(topologyKey) && KeyIsValid(topologyKey);
        }

        /// <summary>
        /// A match label: a valid key, and a value that is empty or matches the label pattern in
        /// at most 63 characters.
        /// </summary>
        public static bool ValidateTuple(KeyValuePair<string, string> label)
        {
            return label.Key != null && KeyIsValid(label.Key) &&
                   (string.IsNullOrEmpty(label.Value) || label.Value.IsVariableOrRegex(ResourceValidation.LabelKeyRegex)) &&
                   label.Value.IsVariableOrLessThanLength(ResourceValidation.MaxValueLength);
        }

        /// <summary>
        /// The Gt and Lt operators compare a node label with a number, so they take exactly one
        /// value, a whole number; other operators pass.
        /// </summary>
        public static bool ValueIsValidIntForNodeAffinity(NodeSelectorRequirement requirement)
        {
            if (requirement.Operator != ResourceValidation.GreaterThanOperator && requirement.Operator != ResourceValidation.LessThanOperator)
                return true;

            return requirement.Values?.Count == 1 && requirement.Values[0].IsVariableOrNumber(int.MinValue, int.MaxValue);
        }

        static bool KeyIsValid(string key)
        {
            return key.Trim().Split('/').All(k => k.IsVariableOrRegex(ResourceValidation.LabelKeyRegex));
        }
    }
}
