/*
 * Turns user-supplied YAML into generic dictionary resources, one per YAML document. Each resource
 * gets an optional name suffix, the given labels, and an optional namespace. BuildCustomResource
 * drives a YamlDotNet parser document by document. It applies SetNameSuffix first, then SetLabels,
 * which guarantees metadata and metadata.labels exist as dictionaries. That lets the namespace
 * override write into metadata without a further check.
 */
using System.Collections.Generic;
using System.IO;
using Octopus.Kubernetes.TypeConverters;
using Octopus.Server.Extensibility.HostServices.Infrastructure;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.CustomResource
{
    class CustomResource
    {
        /// <summary>
        /// These are the YAML keys read and written in each resource map.
        /// </summary>
        const string Metadata = "metadata";
        const string Labels = "labels";
        const string Name = "name";
        const string Kind = "kind";
        const string Namespace = "namespace";

        /// <summary>
        /// Reads every document of the YAML as one resource, skipping empty documents, then appends
        /// the name suffix, adds the labels and, when given, sets metadata.namespace. Blank YAML
        /// gives no resources; YAML that does not parse throws.
        /// </summary>
        public static IEnumerable<IDictionary<object, object>> BuildCustomResource(string yaml, IDictionary<string, string> labels = null, string nameSuffix = null, string namespaceOverride = null)
        {
            var resources = new List<IDictionary<object, object>>();
            if (string.IsNullOrWhiteSpace(yaml))
                return resources;

            var deserializer = BuildDeserializer();
            var parser = new Parser(new StringReader(yaml));
            // The stream start has to be consumed before the document loop. Each Deserialize call
            // then reads exactly one document, which moves the parser on to the next
            // DocumentStart.
            parser.Consume<StreamStart>();
            while (parser.Accept<DocumentStart>(out _))
            {
                var resource = deserializer.Deserialize<Dictionary<object, object>>(parser);
                // An empty document, as between two consecutive "---" markers, deserializes to
                // null and is skipped.
                if (resource == null)
                    continue;

                // SetLabels always leaves metadata as a dictionary, so the cast for the namespace
                // override below cannot fail on a resource that had no metadata.
                SetLabels(SetNameSuffix(resource, nameSuffix), labels);
                if (namespaceOverride != null)
                    ((IDictionary<object, object>)resource[Metadata])[Namespace] = namespaceOverride;
                resources.Add(resource);
            }

            return resources;
        }

        /// <summary>
        /// Build the appropriate deserializer for parsic YAML resource
        /// </summary>
        /// <returns>An IDeserializer.</returns>
        static IDeserializer BuildDeserializer()
        {
            return new DeserializerBuilder()
                .WithNodeTypeResolver(new ScalarNodeTypeResolver())
                .Build();
        }

        /// <summary>
        /// The suffix is appended only when metadata is a map and its name is a non-blank string. A
        /// name of "web" with suffix "-blue" becomes "web-blue". Otherwise the resource is returned
        /// unchanged.
        /// </summary>
        static IDictionary<object, object> SetNameSuffix(IDictionary<object, object> resource, string nameSuffix = null)
        {
            if (nameSuffix == null)
                return resource;

            if (resource.TryGetValue(Metadata, out var unknownObject))
            {
                if (unknownObject is IDictionary<object, object> objectMetadata)
                {
                    if (objectMetadata.TryGetValue(Name, out var nameObject))
                    {
                        if (nameObject is string stringValue && !string.IsNullOrWhiteSpace(stringValue))
                        {
                            objectMetadata[Name] = objectMetadata[Name] + nameSuffix;
                        }
                    }
                }
            }

            return resource;
        }

        static IDictionary<object, object> SetLabels(IDictionary<object, object> resource, IDictionary<string, string> labels = null)
        {
            // A missing or non-map metadata value is replaced by an empty dictionary, and any
            // scalar value there is discarded.
            if (!resource.Keys.Contains(Metadata))
            {
                resource.Add(Metadata, new Dictionary<object, object>());
            }

            if (!(resource[Metadata] is IDictionary<object, object>))
            {
                resource[Metadata] = new Dictionary<object, object>();
            }

            var metadata = resource[Metadata] as IDictionary<object, object>;

            if (!metadata.Keys.Contains(Labels))
            {
                metadata.Add(Labels, new Dictionary<object, object>());
            }

            // Labels that are not a concrete Dictionary<object, object> are replaced by an empty
            // one. This guarantees the Add calls below go to a Dictionary.
            if (!(metadata[Labels] is Dictionary<object, object>))
            {
                metadata[Labels] = new Dictionary<object, object>();
            }

            var resourceLabels = metadata[Labels] as IDictionary<object, object>;

            if (labels != null)
            {
                // Dictionary.Add throws when a given label key already exists in the resource's
                // own labels, so keys are not silently overwritten.
                labels.ForEach(entry => resourceLabels.Add(entry.Key, entry.Value));
            }

            return resource;
        }
    }
}
