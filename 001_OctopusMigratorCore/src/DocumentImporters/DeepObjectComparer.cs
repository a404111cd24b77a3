using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Octopus.Migrator.Core.DocumentImporters
{
    /// <summary>
    /// Compares documents through their JSON, so an existing destination document and its
    /// converted replacement can be told apart without knowing their types.
    /// </summary>
    public static class DeepObjectComparer
    {
        public static readonly Lazy<JsonSerializer> Serializer = new Lazy<JsonSerializer>(() => JsonSerializer.Create(new JsonSerializerSettings()));

        /// <summary>
        /// A missing property counts as null. The differences list one line per differing path,
        /// for example "Name: "Web" -> "Web API"".
        /// </summary>
        public static bool ObjectsAreEquivalent(JObject expected, JObject actual, out string differences)
        {
            var found = new List<string>();
            Compare("", expected, actual, found);
            differences = string.Join(Environment.NewLine, found);
            return found.Count == 0;
        }

        static void Compare(string path, JToken expected, JToken actual, List<string> differences)
        {
            if (expected is JObject expectedObject && actual is JObject actualObject)
            {
                var names = expectedObject.Properties().Select(p => p.Name).Union(actualObject.Properties().Select(p => p.Name));
                foreach (var name in names)
                    Compare(path == "" ? name : path + "." + name, expectedObject[name], actualObject[name], differences);
                return;
            }

            if (expected is JArray expectedArray && actual is JArray actualArray && expectedArray.Count == actualArray.Count)
            {
                for (var i = 0; i < expectedArray.Count; i++)
                    Compare(path + "[" + i + "]", expectedArray[i], actualArray[i], differences);
                return;
            }

            if (IsNull(expected) && IsNull(actual))
                return;

            if (!JToken.DeepEquals(expected, actual))
                differences.Add(path + ": " + Text(expected) + " -> " + Text(actual));
        }

        static bool IsNull(JToken token)
        {
            return token == null || token.Type == JTokenType.Null;
        }

        static string Text(JToken token)
        {
            return IsNull(token) ? "null" : token.ToString(Formatting.None);
        }
    }
}
