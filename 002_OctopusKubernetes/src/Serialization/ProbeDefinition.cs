using Octopus.Kubernetes.Resources.Deployment;
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Serialization
{
    /// <summary>
    /// A probe read from YAML: the handler given sets the probe type, which the form sets
    /// otherwise, so Probe shows that handler.
    /// </summary>
    internal class ProbeDefinition : Probe
    {
        [YamlMember(Alias = "exec")]
        public ExecAction ExecDefinition
        {
            get => Exec;
            set
            {
                Exec = value;
                Type = "Command";
            }
        }

        [YamlMember(Alias = "httpGet")]
        public HTTPGetAction HttpGetDefinition
        {
            get => HttpGet;
            set
            {
                HttpGet = value;
                Type = "HttpGet";
            }
        }

        [YamlMember(Alias = "tcpSocket")]
        public TCPSocketAction TcpSocketDefinition
        {
            get => TcpSocket;
            set
            {
                TcpSocket = value;
                Type = "TcpSocket";
            }
        }
    }
}
