using Newtonsoft.Json;

namespace Octopus.Kubernetes.Resources.Deployment
{
    
    public class Sysctl : IHasValue
    {
        string name;
        string myValue;

        /// <summary>
        /// JSON uses "key" for Name while YAML keeps the property name.
        /// </summary>
        [JsonProperty(PropertyName = "key")] // The JsonProperty attribute is a hack to avoid having to rename all the uses of this to key.
        public string Name { get => name.GetTrimmedOrNullField(); set => name = value; }

        public string Value { get => myValue.GetTrimmedOrNullField(); set => myValue = value; }

        public bool HasValues()
        {
            // Checks the raw fields, so a whitespace-only entry counts as empty.
            return !string.IsNullOrWhiteSpace(name) || !string.IsNullOrWhiteSpace(myValue);
        }
    }
}
