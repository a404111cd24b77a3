// Replacement of Octopus.Versioning: semantic versions that parse and compare.
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Octopus.Versioning
{
    public interface IVersion : IComparable, IComparable<IVersion>
    {
        string OriginalString { get; }
    }

    public static class VersionFactory
    {
        /// <summary>
        /// Parses "1.2", "1.2.3", "1.2.3.4", each optionally followed by "-prerelease" and
        /// "+metadata"; throws ArgumentException for anything else.
        /// </summary>
        public static IVersion CreateSemanticVersion(string input)
        {
            return new SemanticVersion(input);
        }
    }

    /// <summary>
    /// Orders by the numeric parts, then a version without a prerelease tag after one with; tags
    /// compare label by label, numbers numerically and below text. Metadata is ignored.
    /// </summary>
    public class SemanticVersion : IVersion
    {
        static readonly Regex Pattern = new Regex(@"^\s*[vV]?(?<numbers>\d+(\.\d+){1,3})(-(?<release>[0-9A-Za-z\-]+(\.[0-9A-Za-z\-]+)*))?(\+(?<metadata>[0-9A-Za-z\-\.]+))?\s*$");

        readonly int[] numbers;
        readonly string[] releaseLabels;

        public SemanticVersion(string input)
        {
            var match = input == null ? Match.Empty : Pattern.Match(input);
            if (!match.Success)
                throw new ArgumentException("'" + input + "' is not a valid semantic version", nameof(input));

            OriginalString = input;
            numbers = match.Groups["numbers"].Value.Split('.').Select(int.Parse).Concat(new[] {0, 0, 0}).Take(4).ToArray();
            releaseLabels = match.Groups["release"].Success ? match.Groups["release"].Value.Split('.') : new string[0];
        }

        public string OriginalString { get; }

        public int CompareTo(IVersion other)
        {
            if (other == null)
                return 1;
            var that = other as SemanticVersion ?? new SemanticVersion(other.OriginalString);

            for (var i = 0; i < numbers.Length; i++)
            {
                var result = numbers[i].CompareTo(that.numbers[i]);
                if (result != 0)
                    return result;
            }

            if (releaseLabels.Length == 0 || that.releaseLabels.Length == 0)
                return that.releaseLabels.Length.CompareTo(releaseLabels.Length);

            for (var i = 0; i < Math.Min(releaseLabels.Length, that.releaseLabels.Length); i++)
            {
                var result = CompareLabels(releaseLabels[i], that.releaseLabels[i]);
                if (result != 0)
                    return result;
            }

            return releaseLabels.Length.CompareTo(that.releaseLabels.Length);
        }

        public int CompareTo(object obj)
        {
            return CompareTo(obj as IVersion);
        }

        static int CompareLabels(string left, string right)
        {
            var leftIsNumber = long.TryParse(left, out var leftNumber);
            var rightIsNumber = long.TryParse(right, out var rightNumber);
            if (leftIsNumber && rightIsNumber)
                return leftNumber.CompareTo(rightNumber);
            if (leftIsNumber != rightIsNumber)
                return leftIsNumber ? -1 : 1;
            return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return OriginalString;
        }
    }
}
