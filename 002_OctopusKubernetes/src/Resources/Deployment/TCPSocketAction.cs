/*
 * Holds the host and port of a TCP socket handler. Probe emits it only when its Type is TcpSocket
 * and HasValues here is true.
 */
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.Deployment
{
    public class TCPSocketAction : IHasValue
    {
        string host;
        string port;

        public string Host { get => host.GetTrimmedField(); set => host = value; }

        // Must be set, and be a variable or a number between 1 and 65535.
        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.DoubleQuoted)]
        public string Port { get => port.GetTrimmedOrNullField(); set => port = value; }

        [YamlIgnore]
        public bool PortValid => Port != null && Port.IsEmptyVariableOrNumber(1, 65535);

        /// <summary>
        /// Host uses GetTrimmedField rather than the OrNull variant, so this check depends on what
        /// that call returns for an unset host.
        /// </summary>
        public bool HasValues()
        {
            return Host != null || Port != null;
        }
    }
}
