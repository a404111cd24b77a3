/*
 * Imports worker pools entirely through the base conventions, supplying only the validator.
 */
using FluentValidation;
using Octopus.Core.Model.WorkerPools;
using Octopus.Migrator.Core.ImportProcess;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class WorkerPoolImporter : ConventionBasedImporter<WorkerPool>
    {
        public WorkerPoolImporter(IValidator<WorkerPool> validator) : base(validator)
        {
        }
    }
}
