using System.Collections.Generic;
using YamlDotNet.Serialization;
using System.Linq;
using Octopus.Kubernetes.TypeConverters;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Kubernetes.Resources.Deployment
{
    /// <summary>
    /// The section is emitted only when at least one field, SELinux option or sysctl has a value.
    /// </summary>
    public class PodSecurityContext : IHasValue
    {
        // Numbers are stored as strings because they will contain placeholders like #{FsGroup} and YAML serialization/deserialization cannot handle values that
        // contain a hyphen e.g. #{Octopus.Util.ThreadNumber | to int32} - the deserializer strips the hyphen off.
        // The values will contain the placeholder so a regex that ingores values containing `{` is used instead.
        // In addition, the 2019.1 generator had a couple of fields as string but the model classes had an int.
        // Only fix the model in 2019.2 but keep the numbers in the YAML as strings.
        string fsGroup;
        string runAsGroup;
        string runAsNonRoot;
        string runAsUser;

        string supplementalGroupsList;

        SELinuxOptions seLinuxOptions;
        IEnumerable<Sysctl> sysctls;

        // See comment above, this is a string as it could be a placeholder value.
        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.DoubleQuoted)]
        public string FsGroup { get => fsGroup.GetTrimmedOrNullField(); set => fsGroup = value; }

        /// <summary>
        /// Placeholders and empty values pass; anything else must be a number.
        /// </summary>
        [YamlIgnore]
        public bool FsGroupValid => FsGroup.IsEmptyVariableOrNumber();

        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.DoubleQuoted)]
        public string RunAsGroup { get => runAsGroup.GetTrimmedOrNullField(); set => runAsGroup = value; }

        [YamlIgnore]
        public bool RunAsGroupValid => RunAsGroup.IsEmptyVariableOrNumber();

        // The deserializer really does not like placeholders so using a string as its "#{Octopus.Util.UserId}"
        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.DoubleQuoted)]
        public string RunAsUser { get => runAsUser.GetTrimmedOrNullField(); set => runAsUser = value; }

        [YamlIgnore]
        public bool RunAsUserValid => RunAsUser.IsEmptyVariableOrNumber();

        // Once again placeholder string used.
        [YamlMember(ScalarStyle = YamlDotNet.Core.ScalarStyle.DoubleQuoted)]
        public string RunAsNonRoot { get => runAsNonRoot.GetTrimmedOrNullField(); set => runAsNonRoot = value; }

        /// <summary>
        /// Accepts an empty value, a placeholder or a boolean.
        /// </summary>
        [YamlIgnore]
        public bool RunAsNonRootValid => RunAsNonRoot.IsEmptyVariableOrBool();

        /// <summary>
        /// Kept out of the YAML; only the parsed SupplementalGroups list below is written.
        /// </summary>
        [YamlIgnore]
        public string SupplementalGroupsList { get => supplementalGroupsList.GetTrimmedOrEmptyField(); set => supplementalGroupsList = value; }

        /// <summary>
        /// Empty cells are skipped, so "1, ,2" gives two groups and an empty string gives an empty
        /// list rather than one blank entry.
        /// </summary>
        public IntegerList SupplementalGroups =>
            SupplementalGroupsList // Split the list
                .Split(',')
                .Select(group => group.Trim()) // Get rid of whitespace
                .Where(group => !string.IsNullOrWhiteSpace(group)) // Strip out empty cells
                .Map(collection => new IntegerList(collection));

        /// <summary>
        /// Each group must be a number or a placeholder; an empty list passes because All is true
        /// for no items.
        /// </summary>
        [YamlIgnore]
        public bool SupplementalGroupsValid => SupplementalGroups.All(group => group.IsEmptyVariableOrNumber());

        public SELinuxOptions SeLinuxOptions {
            // SELinux options with no values read as null so an empty block is not written.
            get => seLinuxOptions?.HasValues() ?? false ? seLinuxOptions : null;
            set => seLinuxOptions = value;
        }

        public IEnumerable<Sysctl> Sysctls { get => sysctls.NullCollectionWithNoValues(); set => sysctls = value; }

        /// <summary>
        /// Supplemental groups alone also make the section emit.
        /// </summary>
        public bool HasValues()
        {
            return !(string.IsNullOrWhiteSpace(FsGroup) &&
                     string.IsNullOrWhiteSpace(RunAsGroup) &&
                     string.IsNullOrWhiteSpace(RunAsUser) &&
                     string.IsNullOrWhiteSpace(RunAsNonRoot) &&
                     !SupplementalGroups.Any() &&
                     (SeLinuxOptions?.HasValues() != true) &&
                     Sysctls == null);
        }
    }
}
