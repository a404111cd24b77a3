using System.Collections.Generic;
using System.Text;

namespace Octopus.Kubernetes.Resources.DockerConfig
{
    // Note that these are unexported because they are an implementation
    // detail of setting up credentials for a private docker registry.
    // We can create one via the Secret.PrivateRegistryCredentialsSecret method
    class ConfigAuthValue
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Base64 of the UTF-8 text "Username:Password". For example, user "a" with password "b"
        /// gives the Base64 of "a:b". A null part becomes empty text.
        /// </summary>
        public string Auth => System.Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Username}:{Password}"));
    }

    /// <summary>
    /// The registry credential document, keyed by registry in Auths.
    /// </summary>
    class DockerConfig
    {
        public Dictionary<string, ConfigAuthValue> Auths { get; set; }
    }
}
