namespace Octopus.Kubernetes.Serialization
{
    /// <summary>
    /// Names of the variables a prepared deployment hands to the Kubernetes scripts.
    /// </summary>
    public static class ScriptVariables
    {
        /// <summary>
        /// An indexed collection: "Octopus.Kubernetes.Objects[index]" holds one Kubernetes object
        /// as YAML, and "Octopus.Kubernetes.Objects[index].Kind" its kind.
        /// </summary>
        public const string K8SObjects = "Octopus.Kubernetes.Objects";
    }
}
