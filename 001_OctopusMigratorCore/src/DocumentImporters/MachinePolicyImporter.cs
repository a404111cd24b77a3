/*
 * Imports machine policies purely by the base importer's conventions, with no changes after
 * conversion.
 */
using Octopus.Core.Model.Policies;
using Octopus.Core.Validation;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class MachinePolicyImporter : ConventionBasedImporter<MachinePolicy>
    {
        public MachinePolicyImporter(IDocumentValidator<MachinePolicy> validator) : base(validator)
        {
        }
    }
}
