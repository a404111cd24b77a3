/*
 * Models a container probe whose handler is chosen by the Type string. Exec, HttpGet and TcpSocket
 * are each returned only when Type equals their constant and the stored action reports values. At
 * most one handler is emitted, even if several were set. Timing and threshold values are kept as
 * trimmed-or-null strings written double-quoted in YAML. Each has a Valid flag that is not
 * serialized.
 */
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.Deployment
{
    public class Probe : IHasValue
    {
        /// <summary>
        /// Type is compared with these strings exactly, case included. Any other Type, or null,
        /// makes all three handler getters return null.
        /// </summary>
        const string ExecType = "Command";
        const string HttpGetType = "HttpGet";
        const string TcpSocketType = "TcpSocket";

        string failureThreshold;
        string initialDelaySeconds;
        string periodSeconds;
        string successThreshold;
        string timeoutSeconds;
        ExecAction exec;
        HTTPGetAction httpGet;
        TCPSocketAction tcpSocket;

        // Not mapped to YAML as it is only used to determine which member to set from the imported file
        // The HasValues below handles which fields to emit in the final YAML as order is based on the enum not the
        // Kubernetes yaml definitions
        [YamlIgnore]
        public string Type { get; set; }

        public ExecAction Exec { get => Type == ExecType && exec?.HasValues() == true ? exec : null; set => exec = value; }

        public HTTPGetAction HttpGet { get => Type == HttpGetType && httpGet?.HasValues() == true ? httpGet : null; set => httpGet = value; }

        public TCPSocketAction TcpSocket { get => Type == TcpSocketType && tcpSocket?.HasValues() == true ? tcpSocket : null; set => tcpSocket = value; }

        /// <summary>
        /// DoubleQuoted keeps the value a quoted string scalar in YAML, whether it holds digits or
        /// a placeholder.
        /// </summary>
        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.DoubleQuoted)]
        public string FailureThreshold { get => failureThreshold.GetTrimmedOrNullField(); set => failureThreshold = value; }

        [YamlIgnore]
        public bool FailureThresholdValid => FailureThreshold.IsEmptyVariableOrNumber();

        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.DoubleQuoted)]
        public string InitialDelaySeconds { get => initialDelaySeconds.GetTrimmedOrNullField(); set => initialDelaySeconds = value; }

        [YamlIgnore]
        public bool InitialDelaySecondsValid => InitialDelaySeconds.IsEmptyVariableOrNumber();

        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.DoubleQuoted)]
        public string PeriodSeconds { get => periodSeconds.GetTrimmedOrNullField(); set => periodSeconds = value; }

        [YamlIgnore]
        public bool PeriodSecondsValid => PeriodSeconds.IsEmptyVariableOrNumber();

        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.DoubleQuoted)]
        public string SuccessThreshold { get => successThreshold.GetTrimmedOrNullField(); set => successThreshold = value; }

        [YamlIgnore]
        public bool SuccessThresholdValid => SuccessThreshold.IsEmptyVariableOrNumber();

        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.DoubleQuoted)]
        public string TimeoutSeconds { get => timeoutSeconds.GetTrimmedOrNullField(); set => timeoutSeconds = value; }

        [YamlIgnore]
        public bool TimeoutSecondsValid => TimeoutSeconds.IsEmptyVariableOrNumber();

        /// <summary>
        /// ignoreSuccess lets SuccessThreshold alone not count. For example, with only
        /// SuccessThreshold "1" set, HasValues(true) is false and HasValues(false) is true.
        /// Handlers are read through their Type-filtered getters, so a handler stored under a
        /// different Type does not count.
        /// </summary>
        public bool HasValues(bool ignoreSuccess)
        {
            return !(Exec == null && HttpGet == null && TcpSocket == null && FailureThreshold == null
                && InitialDelaySeconds == null && PeriodSeconds == null && (ignoreSuccess || SuccessThreshold == null)
                     && TimeoutSeconds == null);
        }

        /// <summary>
        /// The IHasValue form counts SuccessThreshold like the other fields.
        /// </summary>
        public bool HasValues()
        {
            return HasValues(false);
        }
    }
}
