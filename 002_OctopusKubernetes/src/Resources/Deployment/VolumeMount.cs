/*
 * Holds one container volume mount. The JSON names key, value, option and option2 map onto Name,
 * MountPath, SubPath and ReadOnly. YAML uses the camelCase property names. The validity flags are
 * [YamlIgnore] and only report whether each value is usable; they do not change it.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Kubernetes.TypeConverters;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.Deployment
{
    public class VolumeMount
    {
        string name;
        [JsonProperty(PropertyName = "key")]
        public string Name
        {
            get => name.GetTrimmedOrNullField();
            set => name = value;
        }
        
        [YamlIgnore]
        public bool NameValid => Name != null;

        string mountPath;
        [JsonProperty(PropertyName = "value")]
        public string MountPath
        {
            get => mountPath.GetTrimmedOrNullField();
            set => mountPath = value;
        }

        /// <summary>
        /// A path containing ':' is rejected, as is a missing path.
        /// </summary>
        [YamlIgnore]
        public bool MountPathValid => MountPath != null && !MountPath.Contains(":");

        string subPath;
        [JsonProperty(PropertyName = "option")]
        public string SubPath
        {
            get => subPath.GetTrimmedOrNullField();
            set => subPath = value;
        }

        string readOnly;
        [JsonProperty(PropertyName = "option2")]
        [YamlMember(ScalarStyle = ScalarStyle.Plain)]
        public string ReadOnly
        {
            get => readOnly.GetTrimmedOrNullField();
            set => readOnly = value;
        }

        /// <summary>
        /// Validity comes entirely from IsEmptyVariableOrBool, applied to the value after its
        /// getter runs.
        /// </summary>
        [YamlIgnore]
        public bool ReadOnlyValid => ReadOnly.IsEmptyVariableOrBool();

        string mountPropagation;
        public string MountPropagation
        {
            get => mountPropagation.GetTrimmedField();
            set => mountPropagation = value;
        }
    }
}
