/*
 * Imports proxies by the base conventions alone, validated through a FluentValidation validator.
 */
using FluentValidation;
using Octopus.Core.Model.Machines;
using Octopus.Core.Validation;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class ProxyImporter : ConventionBasedImporter<Proxy>
    {
        public ProxyImporter(IValidator<Proxy> validator) : base(validator)
        {
        }
    }
}
