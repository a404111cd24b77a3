/*
 * Holds four SELinux label parts, each trimmed to null when blank.
 */
namespace Octopus.Kubernetes.Resources.Deployment
{
    public class SELinuxOptions : IHasValue
    {
        string level;
        string role;
        string type;
        string user;

        public string Level { get => level.GetTrimmedOrNullField(); set => level = value; }

        public string Role { get => role.GetTrimmedOrNullField(); set => role = value; }

        public string Type { get => type.GetTrimmedOrNullField(); set => type = value; }

        public string User { get => user.GetTrimmedOrNullField(); set => user = value; }

        /// <summary>
        /// Any one non-blank part is enough. PodSecurityContext and SecurityContext rely on this
        /// check to decide whether to expose their SELinux options.
        /// </summary>
        public bool HasValues()
        {
            return !string.IsNullOrWhiteSpace(Level) ||
                   !string.IsNullOrWhiteSpace(Role) ||
                   !string.IsNullOrWhiteSpace(Type) ||
                   !string.IsNullOrWhiteSpace(User);
        }
    }
}
