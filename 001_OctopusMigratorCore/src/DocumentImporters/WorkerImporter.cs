/*
 * Imports workers. After the base conversion, Convert remaps the machine policy id and falls back
 * to a default policy when it comes out empty. It also remaps the worker-pool ids, and when a
 * destination worker already exists, it keeps that worker's pools that have no source counterpart.
 */
using System.Linq;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class WorkerImporter : ConventionBasedImporter<Worker>
    {
        public WorkerImporter(IDocumentValidator<Worker> validator) : base(validator)
        {
        }

        protected override Worker Convert(ImportedDocument source, ImportContext context, string destinationId, Worker existing)
        {
            var sourceSpaceId = source.SourceSpaceId;
            var destination = base.Convert(source, context, destinationId, existing);

            // Remapping comes first so that SetMissingMachinePolicyToDefault sees the final id.
            destination.MachinePolicyId = context.IdentityMap.Remap(sourceSpaceId, destination.MachinePolicyId);
            SetMissingMachinePolicyToDefault(destination);
            RemapWorkerPoolMappings(context, sourceSpaceId, destination, existing);

            return destination;
        }

        private static void RemapWorkerPoolMappings(ImportContext context, string sourceSpaceId, Worker destination, Worker existing)
        {
            // Rewrites the worker-pool id collection in place.
            context.IdentityMap.Remap(sourceSpaceId, destination.WorkerPoolIds);
            if (existing != null)
            {
                // Pools on the existing worker that ExistsInSource does not recognise belong only
                // to the destination. They are appended so that importing does not detach the
                // worker from them.
                var newExistingPools = existing.WorkerPoolIds.Where(poolId => !context.IdentityMap.ExistsInSource(poolId));
                destination.WorkerPoolIds.AddRange(newExistingPools);
            }
        }

        private static void SetMissingMachinePolicyToDefault(Worker destination)
        {
            // If there is no machine policy, set it to the default.
            // Can only do that *after* we remap the existing properties.
            if (string.IsNullOrEmpty(destination.MachinePolicyId))
            {
                // A fixed policy id is used as the default.
                destination.MachinePolicyId = "MachinePolicies-1";
            }
        }
    }
}
