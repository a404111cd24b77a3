using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Extensibility.Actions.ActionHandlers.Validation;
using Octopus.Extensibility.Validation;
using Octopus.Kubernetes.Resources.Deployment;
using Octopus.Kubernetes.Serialization;
using YamlDotNet.Core;

namespace Octopus.Kubernetes.ManifestFiles
{
    public static class ManifestFileResourceDecoder
    {
        /// <summary>
        /// Decodes each document of each file by its kind (Deployment, Pod, Ingress or
        /// NetworkPolicy; other kinds have no rules), lets every registration add its rules to it,
        /// and returns the errors of all the rules. A file that is not valid YAML, or does not fit
        /// its kind, gives one error made by errorBuilder(code, message).
        /// </summary>
        public static IEnumerable<ValidationError> DecodeAndValidate(ManifestFileContent content,
            Func<string, string, ValidationError> errorBuilder,
            params Action<ManifestFileResource>[] registrations)
        {
            var errors = new List<ValidationError>();
            foreach (var file in content.Files)
            {
                try
                {
                    foreach (var document in Resources.CustomResource.CustomResource.BuildCustomResource(file.Value).ToList())
                    {
                        var resource = new ManifestFileResource(file.Key, Decode(document));
                        foreach (var registration in registrations)
                        {
                            registration(resource);
                        }
                        errors.AddRange(resource.Validate());
                    }
                }
                catch (YamlException e)
                {
                    errors.Add(errorBuilder("MANIFEST_FILE_INVALID", $"{file.Key} could not be read: {e.Message}"));
                }
            }

            return errors;
        }

        static IEnumerable<object> Decode(IDictionary<object, object> document)
        {
            switch (document.TryGetValue("kind", out var kind) ? kind as string : null)
            {
                case "Deployment":
                    var deployment = YamlToResource.Parse<Deployment>(document);
                    return new object[] { deployment }.Concat(deployment.Spec?.Template?.Spec?.Containers ?? Enumerable.Empty<Container>()).ToList();
                case "Pod":
                    var pod = YamlToResource.Parse<Pods.Pod>(document);
                    return new object[] { pod }.Concat(pod.Spec?.Containers ?? Enumerable.Empty<Resources.Pod.Container>()).ToList();
                case "Ingress":
                    return new object[] { YamlToResource.Parse<Ingress.Ingress>(document) };
                case "NetworkPolicy":
                    return new object[] { YamlToResource.Parse<NetworkPolicy.NetworkPolicy>(document) };
                default:
                    return Enumerable.Empty<object>();
            }
        }
    }
}
