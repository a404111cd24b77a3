using System.Text.RegularExpressions;

namespace Octopus.Kubernetes
{
    public static class KubernetesUtils
    {
        /// <summary>
        /// Every character outside lowercase letters, digits, '.' and '-' is replaced by one hyphen
        /// each, so "a_b c" becomes "a-b-c".
        /// </summary>
        public static readonly Regex NotNameCharsRegex = new Regex(@"[^a-z0-9.-]");

        public const string NotNameCharReplacement = "-";

        /// <summary>
        ///     This function converts a simple string to something that can be used without modification as a Kubernetes
        ///     resource name.
        ///     Currently this function is creating names appropriate to be used as Pull Secret names.
        /// </summary>
        /// <param name="feedId">One of Octopus's package feed ids.</param>
        /// <returns>A name appropriate to be used as name of the Pull Secret.</returns>
        public static string ConvertFeedIdToSecretName(string feedId)
        {
            // ToLower runs first so uppercase letters survive instead of becoming hyphens, e.g.
            // "Feeds-1" gives "octopus-feedcred-feeds-1". A null feedId throws.
            return "octopus-feedcred-" + NotNameCharsRegex.Replace(feedId.ToLower(), NotNameCharReplacement);
        }
    }
}
