using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.Service
{
    /// <summary>
    /// Port values are kept as strings so they can hold substitution variables. The getters trim
    /// them and map blank input to null.
    /// </summary>
    public class ServicePort
    {
        private string name;
        private string port;
        private string targetPort;
        private string nodePort;
        private string protocol;

        public string Name
        {
            get => name.GetTrimmedOrNullField();
            set => name = value;
        }

        [YamlIgnore]
        // Can be a variable, name or number
        public bool NameValid => Name == null || Name.IsVariableOrRegex(ResourceValidation.NameRegex);

        /// <summary>
        /// Plain scalar style writes numbers unquoted, so the YAML parses them as integers.
        /// </summary>
        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.Plain)]
        public string Port
        {
            get => port.GetTrimmedOrNullField();
            set => port = value;
        }

        [YamlIgnore]
        // Must be a positive integer in the range 1-65535
        // But can be a variable
        public bool PortValid => Port != null && Port.IsEmptyVariableOrNumber(1, 65535);

        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.Plain)]
        public string TargetPort
        {
            get => targetPort.GetTrimmedOrNullField();
            set => targetPort = value;
        }

        [YamlIgnore]
        // Can be a variable, name or number
        public bool TargetPortValid => TargetPort.IsEmptyVariableNameOrNumber(1, 65535);

        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.Plain)]
        public string NodePort
        {
            get => nodePort.GetTrimmedOrNullField();
            set => nodePort = value;
        }

        [YamlIgnore]
        // Must be a positive integer in the range 1-65535
        // Or be empty (meaning not set)
        // But can be a variable
        public bool NodePortValid => NodePort.IsEmptyVariableOrNumber(1, 65535);

        public string Protocol
        {
            get => protocol.GetTrimmedOrNullField();
            set => protocol = value;
        }
    }
}
