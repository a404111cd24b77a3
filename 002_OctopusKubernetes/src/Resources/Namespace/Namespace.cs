/*
 * Kubernetes Namespace manifest with fixed kind and v1 as default API version.
 */
namespace Octopus.Kubernetes.Resources.Namespace
{
    class Namespace
    {
        public string ApiVersion { get; set;} = "v1";
        public string Kind => "Namespace";

        public ObjectMeta Metadata { get; set; }
    }
}
