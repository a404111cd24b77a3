/*
 * Extension helpers shared by the resource models. String and collection normalisers turn blank or
 * empty input into null or empty values, JSON guards fall back to empty arrays or objects, and
 * validators back the Valid properties. Every validator except IsVariableOrLessThanLength trims
 * through GetTrimmedOrEmptyField first. Every validator accepts any value containing #{ without
 * further checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Extensibility.Actions.Variables;

namespace Octopus.Kubernetes.Resources
{
    public static class YamlPropertyExtensions
    {
        /// <summary>
        /// Null, empty and whitespace-only all become null; anything else is trimmed, e.g. '  web '
        /// gives 'web'.
        /// </summary>
        public static string GetTrimmedOrNullField(this string value) => !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
        /// <summary>
        /// Returns "[]" unless the trimmed text starts with [, in which case the original untrimmed
        /// text comes back. Text that starts with [ but is not valid JSON still reaches the
        /// deserializer.
        /// </summary>
        public static string GetJsonArray(this string value) => !(value.GetTrimmedOrNullField()?.StartsWith("[") ?? false) ? "[]" : value;
        public static string GetJsonObject(this string value) => !(value.GetTrimmedOrNullField()?.StartsWith("{") ?? false) ? "{}" : value;

        public static IDictionary<string, string> DeserializeJsonDictionary(this string unevaluatedJson, IImmutableVariableDictionary variables = null)
        {
            // Null, empty or non-object text yields a new empty dictionary rather than null.
            if (string.IsNullOrEmpty(unevaluatedJson) || !unevaluatedJson.Trim().StartsWith("{")) return new Dictionary<string, string>();
            var items = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(unevaluatedJson);
            // With variables given, both keys and values are evaluated, ignoring evaluation
            // errors; without them the parsed dictionary is returned as is.
            return variables == null ? items : items.ToDictionary(x => variables.EvaluateIgnoringErrors(x.Key), x => variables.EvaluateIgnoringErrors(x.Value));
        }

        //Return a string, or empty
        //Deploy to Kubernetes needs this as {name: null} is not valid where {name: ''} is
        public static string GetTrimmedOrEmptyField(this string value) => !string.IsNullOrWhiteSpace(value) ? value.Trim() : "";
        public static string GetTrimmedField(this string value) => value?.Trim();
        public static string GetEmptyField(this string value) => value ?? "";
        public static IEnumerable<T> NullEmptyCollection<T>(this IEnumerable<T> collection) =>
            collection == null || !collection.Any() ? null : collection;

        public static Dictionary<T, U> NullEmptyDictionary<T, U>(this Dictionary<T, U> collection) =>
            collection == null || !collection.Any() ? null : collection;

        public static Octopus.Kubernetes.TypeConverters.StringDictionary NullEmptyDictionary(this Octopus.Kubernetes.TypeConverters.StringDictionary collection) =>
            collection == null || !collection.Any() ? null : collection;

        /// <summary>
        /// Drops blank entries without trimming the rest; returns a new list, or null if nothing
        /// remains.
        /// </summary>
        public static IEnumerable<string> NullCollectionWithWhitespace(this IEnumerable<string> collection) =>
            collection == null ||
            collection.Where(i => !string.IsNullOrWhiteSpace(i)).ToList() is var list && !list.Any() ? null : list;

        /// <summary>
        /// Like NullCollectionWithWhitespace but also trims: [' a ', ' '] gives ['a'], and [' ']
        /// gives null.
        /// </summary>
        public static IEnumerable<string> NullTrimmedCollectionWithWhitespace(this IEnumerable<string> collection) =>
            collection == null
                ? null
                : collection.Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => i.Trim()).ToList() is var list &&
                  list.Count == 0
                    ? null
                    : list;

        public static IEnumerable<T> NullCollectionWithNull<T>(this IEnumerable<T> collection) =>
            collection == null ||
            collection.Where(i => i != null).ToList() is var list && !list.Any() ? null : list;

        /// <summary>
        /// Keeps items that are non-null and report HasValues, returning null when none do.
        /// </summary>
        public static IEnumerable<T> NullCollectionWithNoValues<T>(this IEnumerable<T> collection) where T : IHasValue =>
            collection == null ||
            collection.Where(i => i != null && i.HasValues()).ToList() is var list && !list.Any() ? null : list;

        /// <summary>
        /// Both key and value must be non-blank to survive. Keys are not trimmed here;
        /// ServiceSpec.Selector applies TrimDictionaryKeys afterwards.
        /// </summary>
        public static IDictionary<string, string> NullDictionaryWithWhitespace(this IDictionary<string, string> collection) =>
            collection == null ||
            collection.Where(d => !string.IsNullOrWhiteSpace(d.Key) && !string.IsNullOrWhiteSpace(d.Value))
                      .ToDictionary(d => d.Key, d => d.Value) is var dict &&
            !dict.Any()
                ? null
                : dict;

        public static IDictionary<T, U> NullDictionaryWithNull<T, U>(this IDictionary<T, U> collection) =>
            collection == null
                ? null
                : collection.Where(i => i.Key != null && i.Value != null)
                            .ToDictionary(d => d.Key, d => d.Value) is var dict && !dict.Any()
                    ? null
                    : dict;

        public static IEnumerable<T> EmptyNullEnumerable<T>(this IEnumerable<T> collection) =>
            collection ?? Enumerable.Empty<T>();

        /// <summary>
        /// Null in, null out; values are kept, and only keys lose surrounding whitespace.
        /// </summary>
        public static IDictionary<string, U> TrimDictionaryKeys<U>(this IDictionary<string, U> collection)
            => collection?.ToDictionary(d => d.Key?.Trim(), d => d.Value);

        // Used below in the "IsValid" field to check if the value is empty
        public static bool IsEmptyOrVariable(this string input)
        {
            var trimmedInput = input.GetTrimmedOrEmptyField();
            // Null and whitespace-only input count as empty and pass.
            return trimmedInput.Contains("#{") || trimmedInput.Length == 0;
        }

        public static bool IsEmptyOrVariableOrFixedValue(this string input, params string[] values)
        {
            var trimmedInput = input.GetTrimmedOrEmptyField();
            // Fixed values are compared exactly after trimming, so case matters.
            return trimmedInput.Contains("#{") || values.Contains(trimmedInput) || trimmedInput.Length == 0;
        }

        // Used below in the "IsValid" field to check if the value is empty
        // or an integer
        public static bool IsEmptyVariableOrNumber(this string input)
        {
            var trimmedInput = input.GetTrimmedOrEmptyField();
            // Accepts any Int32 with no range check: -5 passes, but 1.5 and 3000000000 fail.
            return trimmedInput.Contains("#{") || trimmedInput.Length == 0 || int.TryParse(trimmedInput, out _);
        }

        public static bool IsVariableOrRegex(this string input, System.Text.RegularExpressions.Regex regex)
        {
            var trimmedInput = input.GetTrimmedOrEmptyField();

            // Null becomes an empty string, so the regex alone decides whether a missing value is
            // valid.
            return trimmedInput.Contains("#{") || regex.IsMatch(trimmedInput);
        }

        public static bool IsVariableOrFixedOption(this string input, params string[] options)
        {
            var trimmedInput = input.GetTrimmedOrEmptyField();

            // A blank value passes only if the options include an empty string.
            return trimmedInput.Contains("#{") || options.Contains(trimmedInput);
        }

        public static bool IsVariableOrLessThanLength(this string input, int maxLength)
        {
            // Length is measured on the untrimmed text; null counts as length zero.
            var text = input ?? "";

            return text.Contains("#{") || text.Length <= maxLength;
        }

        public static bool IsEmptyVariableOrNumber(this string input, int min, int max)
        {
            var trimmedInput = input.GetTrimmedOrEmptyField();
            // Bounds are inclusive: with 1 and 65535, '80' and '65535' pass while '0' and '70000'
            // fail.
            return trimmedInput.Contains("#{") || trimmedInput.Length == 0 || int.TryParse(trimmedInput, out var result) && result <= max && result >= min;
        }

        public static bool IsVariableOrNumber(this string input, int min, int max)
        {
            var trimmedInput = input.GetTrimmedOrEmptyField();
            // Same as the ranged IsEmptyVariableOrNumber, except that blank input fails.
            return trimmedInput.Contains("#{") || int.TryParse(trimmedInput, out var result) && result <= max && result >= min;
        }

        public static bool IsEmptyVariableNameOrNumber(this string input, int min, int max)
        {
            var trimmedInput = input.GetTrimmedOrEmptyField();
            var intCheck = int.TryParse(trimmedInput, out var result);

            // Any text that does not parse as an integer passes as a name, e.g. 'http'. Only
            // integers are range-checked, so '0' fails for 1 to 65535.
            return trimmedInput.Contains("#{") || trimmedInput.Length == 0 || (intCheck && !(result > max) && !(result < min) || !intCheck);
        }

        public static bool IsEmptyVariableOrBool(this string input)
        {
            var trimmedInput = input.GetTrimmedOrEmptyField();
            // Parses the lower-cased untrimmed input; null never gets here because empty input
            // returns true first.
            return trimmedInput.Contains("#{") || trimmedInput.Length == 0 || bool.TryParse(input.ToLower(), out _);
        }
    }
}
