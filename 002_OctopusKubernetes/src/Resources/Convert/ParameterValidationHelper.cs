using System.Text.RegularExpressions;

namespace Octopus.Kubernetes.Resources.Convert
{
    public static class ParameterValidationHelper
    {
        static readonly Regex Percent = new Regex("^([0-9]+)%$");

        /// <summary>
        /// Valid values: a whole number, a percentage from 0% to 100%, the word "null" or a
        /// variable reference. An empty value passes only with allowEmpty, and zero (0 or 0%)
        /// only with allowZero.
        /// </summary>
        public static bool ValueIsValidIntOrPercent(string value, bool allowEmpty, bool allowZero)
        {
            var trimmed = value.GetTrimmedOrNullField();
            if (trimmed == null)
                return allowEmpty;
            if (trimmed == "null" || trimmed.Contains("#{"))
                return true;

            var percent = Percent.Match(trimmed);
            if (percent.Success)
                return int.TryParse(percent.Groups[1].Value, out var share) && share <= 100 && (allowZero || share > 0);

            return int.TryParse(trimmed, out var number) && number >= 0 && (allowZero || number > 0);
        }

        /// <summary>
        /// The whole number a field holds, or null when it is empty or not a number (a variable
        /// reference, for example).
        /// </summary>
        public static int? AsNumber(this string value)
        {
            return int.TryParse(value, out var number) ? number : null;
        }
    }
}
