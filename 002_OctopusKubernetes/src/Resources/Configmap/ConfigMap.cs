/*
 * Models a Kubernetes v1 ConfigMap for YAML output. The getters of Data, BinaryData and Metadata
 * pass the stored values through helpers, and Metadata yields null unless it has values.
 * BuildConfigMap fills the data from a JSON string of key/value pairs and a name and labels. It
 * returns null when HasValues finds neither a name, data nor binary data.
 */
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Octopus.CoreUtilities.Extensions;
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.Configmap
{
    public class ConfigMap : IHasValue
    {
        IDictionary<string, string> data; //https://kubernetes.io/docs/reference/generated/kubernetes-api/v1.10/#configmap-v1-core
        IDictionary<string, string> binaryData; //https://kubernetes.io/docs/reference/generated/kubernetes-api/v1.10/#configmap-v1-core

        public string ApiVersion => "v1";

        public string Kind => "ConfigMap";

        public IDictionary<string, string> Data
        {
            get => data.NullDictionaryWithWhitespace();
            set => data = value;
        }

        public IDictionary<string, string> BinaryData
        {
            get => binaryData.NullDictionaryWithWhitespace();
            set => binaryData = value;
        }

        ObjectMeta metadata; //https://kubernetes.io/docs/reference/generated/kubernetes-api/v1.10/#objectmeta-v1-meta
        public ObjectMeta Metadata
        {
            // Metadata reads as null unless the stored ObjectMeta reports values, so it drops out
            // of output that omits nulls.
            get => metadata?.HasValues() ?? false ? metadata : null;
            set => metadata = value;
        }

        public static ConfigMap BuildConfigMap(string configMapName, string values, IDictionary<string, string> labels = null)
        {
            return new ConfigMap()
            {
                Data = JsonConvert.DeserializeObject<IDictionary<string, string>>(values.GetJsonObject()),
                Metadata = new ObjectMeta
                {
                    Name = configMapName,
                    Labels = labels
                }
            }
            .Map(s => s.HasValues() ? s : null);
        }

        public bool HasValues()
        {
            // This reads through the getters, so it sees the processed dictionaries and the
            // null-filtered metadata.
            return Metadata?.Name != null || Data != null || BinaryData != null;
        }
    }
}
