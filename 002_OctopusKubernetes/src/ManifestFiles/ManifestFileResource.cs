using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Extensibility.Validation;

namespace Octopus.Kubernetes.ManifestFiles
{
    /// <summary>
    /// One decoded document of a manifest file: the resource and its containers. A rule added for
    /// a type applies to each of them of exactly that type, so a pod's containers do not meet the
    /// rules of a deployment's containers.
    /// </summary>
    public class ManifestFileResource
    {
        readonly IEnumerable<object> parts;
        readonly List<Func<IEnumerable<ValidationError>>> validations = new List<Func<IEnumerable<ValidationError>>>();

        public ManifestFileResource(string fileName, IEnumerable<object> parts)
        {
            FileName = fileName;
            this.parts = parts;
        }

        public string FileName { get; }

        public void AddValidation<T>(Func<T, bool> isValid, Func<ManifestFileResource, ValidationError> error)
        {
            AddValidation<T>(isValid, (part, resource) => error(resource));
        }

        public void AddValidation<T>(Func<T, bool> isValid, Func<T, ManifestFileResource, ValidationError> error)
        {
            validations.Add(() => parts.Where(p => p.GetType() == typeof(T)).Cast<T>().Where(p => !isValid(p)).Select(p => error(p, this)));
        }

        public IEnumerable<ValidationError> Validate() => validations.SelectMany(v => v()).ToList();
    }
}
