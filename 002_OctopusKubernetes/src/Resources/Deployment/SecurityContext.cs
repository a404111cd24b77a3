using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.Deployment
{
    /// <summary>
    /// Booleans and numbers are kept as text so placeholders survive the YAML round trip.
    /// </summary>
    public class SecurityContext : IHasValue
    {
        // Numbers are stored as a strings because they will contain placeholders like #{RunAsUser} and YAML serialization/deserialization cannot handle values that
        // contain a hyphen e.g. #{Octopus.Util.ThreadNumber | to int32} - the deserializer strips the hyphen off.
        // The values will contain the placeholder so a regex that ingores values containing `{` is used instead.
        // In addition, the 2019.1 generator had a couple of fields as string but the model classes had an int.
        // Only fix the model in 2019.2 but keep the numbers in the YAML as strings
        string allowPrivilegeEscalation;
        string privileged;
        string readOnlyRootFilesystem;
        string runAsGroup;
        string runAsNonRoot;
        string runAsUser;
        SELinuxOptions seLinuxOptions;
        Capabilities capabilities;

        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.DoubleQuoted)]
        public string AllowPrivilegeEscalation {
            // When Privileged is "True" in any case, this reads as null whatever was stored, so it
            // is not serialised.
            get {
                // This is immediately returned as false when privileged is set to true.
                // Don't serialise it because it might be wrong when there is a placeholder instead of "True"/"False"
                if ("True".Equals(Privileged, System.StringComparison.OrdinalIgnoreCase))
                    return null;

                // To make this function make sense, don't return "False" if privileged is true.
                return allowPrivilegeEscalation.GetTrimmedOrNullField();
            }
            set => allowPrivilegeEscalation = value;
        }

        [YamlIgnore]
        public bool AllowPrivilegeEscalationValid => AllowPrivilegeEscalation.IsEmptyVariableOrBool();

        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.DoubleQuoted)]
        public string Privileged { get => privileged.GetTrimmedOrNullField(); set => privileged = value; }

        [YamlIgnore]
        public bool PrivilegedValid => Privileged.IsEmptyVariableOrBool();

        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.DoubleQuoted)]
        public string ReadOnlyRootFilesystem { get => readOnlyRootFilesystem.GetTrimmedOrNullField(); set => readOnlyRootFilesystem = value; }

        [YamlIgnore]
        public bool ReadOnlyRootFilesystemValid => ReadOnlyRootFilesystem.IsEmptyVariableOrBool();

        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.DoubleQuoted)]
        public string RunAsGroup { get => runAsGroup.GetTrimmedOrNullField(); set => runAsGroup = value; }

        [YamlIgnore]
        public bool RunAsGroupValid => RunAsGroup.IsEmptyVariableOrNumber();

        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.DoubleQuoted)]
        public string RunAsNonRoot { get => runAsNonRoot.GetTrimmedOrNullField(); set => runAsNonRoot = value; }

        [YamlIgnore]
        public bool RunAsNonRootValid => RunAsNonRoot.IsEmptyVariableOrBool();

        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.DoubleQuoted)]
        public string RunAsUser { get => runAsUser.GetTrimmedOrNullField(); set => runAsUser = value; }

        [YamlIgnore]
        public bool RunAsUserValid => RunAsUser.IsEmptyVariableOrNumber();

        public SELinuxOptions SeLinuxOptions { get => seLinuxOptions?.HasValues() ?? false ? seLinuxOptions : null; set => seLinuxOptions = value; }

        public Capabilities Capabilities { get => capabilities?.HasValues() ?? false ? capabilities : null; set => capabilities = value; }

        /// <summary>
        /// Explicit "False" booleans and blank ids count as empty; a null boolean differs from
        /// "False", so a context with unset booleans still reports values. The read-only root
        /// filesystem flag counts only when set to something other than "False".
        /// </summary>
        public bool HasValues()
        {
            return !("False".Equals(AllowPrivilegeEscalation, System.StringComparison.OrdinalIgnoreCase) &&
                     "False".Equals(Privileged, System.StringComparison.OrdinalIgnoreCase) &&
                     "False".Equals(RunAsNonRoot, System.StringComparison.OrdinalIgnoreCase) &&
                     (string.IsNullOrWhiteSpace(ReadOnlyRootFilesystem) || "False".Equals(ReadOnlyRootFilesystem, System.StringComparison.OrdinalIgnoreCase)) &&
                     string.IsNullOrWhiteSpace(RunAsUser) &&
                     string.IsNullOrWhiteSpace(RunAsGroup) &&
                     (SeLinuxOptions?.HasValues() != true) &&
                     (Capabilities?.HasValues() != true));
        }
    }
}
