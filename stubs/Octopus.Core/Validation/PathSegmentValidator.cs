// Stand-in of the server core: makes a name usable as one file or folder name on any platform.
using System.Linq;

namespace Octopus.Core.Validation
{
    public static class PathSegmentValidator
    {
        static readonly char[] InvalidCharacters = "\\/:*?\"<>|".ToCharArray();

        /// <summary>
        /// Replaces path separators, characters Windows forbids and control characters with "_":
        /// "Web: API/v2" gives "Web_ API_v2".
        /// </summary>
        public static string MakeValid(string segment)
        {
            return new string(segment.Select(c => InvalidCharacters.Contains(c) || char.IsControl(c) ? '_' : c).ToArray());
        }
    }
}
