/*
 * Represents a container port entered as a key/value/option row. The JSON fields key, value and
 * option map to Name, ContainerPortValue and Protocol, and each getter returns the trimmed value
 * or null.
 */
using Newtonsoft.Json;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.Deployment
{
    public class ContainerPort
    {
        private string containerPortValue;
        private string name;
        private string protocol;

        [JsonProperty("key")]
        public string Name
        {
            get => name.GetTrimmedOrNullField();
            set => name = value;
        }

        [JsonProperty("value")]
        [YamlMember(ScalarStyle = ScalarStyle.DoubleQuoted, Alias = "containerPort")]
        public string ContainerPortValue
        {
            get => containerPortValue.GetTrimmedOrNullField();
            set => containerPortValue = value;
        }

        /// <summary>
        /// Valid only when the value is non-null and IsEmptyVariableOrNumber accepts it with bounds
        /// 1 and 65535.
        /// </summary>
        [YamlIgnore]
        public bool ContainerPortValueValid =>
            ContainerPortValue != null && ContainerPortValue.IsEmptyVariableOrNumber(1, 65535);

        [JsonProperty("option")]
        public string Protocol
        {
            get => protocol.GetTrimmedOrNullField();
            set => protocol = value;
        }
    }
}
