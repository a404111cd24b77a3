/*
 * Imports project triggers, which are matched by id and owned by their project. Convert builds the
 * trigger by the base conventions and requires a project id both before and after mapping it to
 * the destination. For machine filters it also maps environment ids, while keeping environments
 * from the existing destination trigger that the export does not know.
 */
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;
using Octopus.Shared;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class ProjectTriggerImporter : ConventionBasedImporter<ProjectTrigger>
    {
        public ProjectTriggerImporter(IDocumentValidator<ProjectTrigger> validator) : base(validator)
        {

        }

        public override string GetKeyForDestination(IRelationalTransaction transaction, ProjectTrigger destination)
        {
            // No complicated naming is used for Project Triggers, just the auto generated PT-#
            return destination.Id;
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            // The owner is the project id as stored in the source trigger, not a destination id.
            var id = source.As<ProjectTrigger>().ProjectId;
            return new KeyAndOwner
            {
                Key = new IdentityKey(source.SourceSpaceId, source.SourceId),
                OwnerId = id
            };
        }

        protected override ProjectTrigger Convert(ImportedDocument source, ImportContext context, string destinationId, ProjectTrigger existing)
        {
            var sourceSpaceId = source.SourceSpaceId;
            
            var doc = base.Convert(source, context, destinationId, existing);

            // A trigger with no project id in the source stops the import with a controlled
            // failure that names the source id.
            if (doc.ProjectId == null)
            {
                throw new ControlledFailureException("Missing SOURCE ProjectId for " + source.SourceId);
            }

            doc.ProjectId = context.IdentityMap.Remap(sourceSpaceId, doc.ProjectId);

            // This second check catches a null result from Remap, meaning the project has no
            // destination id.
            if (doc.ProjectId == null)
                throw new ControlledFailureException("Missing DESTINATION ProjectId for " + source.SourceId);
            
            // existing is passed so that environment ids present only in the destination trigger
            // can be kept.
            RemapFilterMappings(context, sourceSpaceId, doc, existing);

            return doc;
        }

        static void RemapFilterMappings(ImportContext context, string sourceSpaceId, ProjectTrigger destination, ProjectTrigger existing)
        {
            // Only machine filters carry environment ids to remap, and other filter types are left
            // as converted.
            if (destination.Filter.FilterType != TriggerFilterType.MachineFilter)
                return;

            var machineFilter = (MachineFilter) destination.Filter;

            // Called for its effect on the filter's own list.
            context.IdentityMap.RemapOptional(sourceSpaceId, machineFilter.EnvironmentIds);
            if (existing != null)
            {
                //preserve unknown ids in the existing doc that were not part of the export
                var unknownIds = ((MachineFilter) existing.Filter).EnvironmentIds.Where(environmentId => !context.IdentityMap.ExistsInSource(environmentId));
                machineFilter.EnvironmentIds.AddRange(unknownIds);
            }
        }
    }
}
