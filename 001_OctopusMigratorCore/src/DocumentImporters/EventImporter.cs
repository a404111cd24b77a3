/*
 * Imports audit events, which have no id stable across exports. Each event is therefore keyed by a
 * string built from its message, UTC ticks, category and username, and the same MakeKey serves
 * both source and destination so they match. Filter drops events older than the context's Oldest
 * date. Convert leaves an event already in the destination untouched. Otherwise it remaps the ids
 * the event refers to, including those inside its message, and drops machine-category events whose
 * related machine or worker is found in neither injected map.
 */
using System.Linq;
using FluentValidation;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Resources;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class EventImporter : ConventionBasedImporter<Event>
    {
        /// <summary>
        /// Both maps are used only to check whether a machine-category event has a related
        /// deployment target or worker.
        /// </summary>
        private readonly DeploymentTargetMap machineMap;
        private readonly WorkerMap workerMap;

        public EventImporter(IValidator<Event> validator, 
            DeploymentTargetMap machineMap,
            WorkerMap workerMap) : base(validator)
        {
            this.machineMap = machineMap;
            this.workerMap = workerMap;
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            var @event = source.As<Event>();
            return new KeyAndOwner
            {
                Key = new IdentityKey(source.SourceSpaceId, MakeKey(@event)), // events CAN NOT be unique across all time so we have to make a unique key for them, which is not the same as their source ID
                OwnerId = null // Events are not owned by any document
            };
        }

        public override string GetKeyForDestination(Nevermore.IRelationalTransaction transaction, Event destination)
        {
            return MakeKey(destination);
        }

        /// <summary>
        /// The parts are joined without separators, and a null username becomes "-". For example
        /// message "A", UtcTicks 100, category "Created" and no user give "A100Created-".
        /// </summary>
        string MakeKey(Event @event)
        {
            return @event.Message + @event.Occurred.UtcTicks + @event.Category + (@event.Username ?? "-");
        }

        public override bool Filter(ImportedDocument source, ImportContext context)
        {
            var @event = source.As<Event>();
            // Only strictly older events are skipped and counted as too old; an event at exactly
            // Oldest is kept.
            if (context.Oldest > @event.Occurred)
            {
                context.Result.Increment(ReplaceStatus.SkippedTooOld, "Event");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returning the existing event skips the base conversion, all remapping and the machine
        /// check.
        /// </summary>
        protected override Event Convert(ImportedDocument source, ImportContext context, string destinationId, Event existing)
        {
            // Always skip existing
            if (existing != null)
                return existing;

            var sourceSpaceId = source.SourceSpaceId;
            var @event = base.Convert(source, context, destinationId, null);
            
            // Re-map relationships
            @event.EnvironmentId = context.IdentityMap.RemapOptional(sourceSpaceId, @event.EnvironmentId);
            // When RemapOptional yields null, the source UserId is kept. EnvironmentId, ProjectId
            // and TenantId instead take whatever RemapOptional returns.
            @event.UserId = context.IdentityMap.RemapOptional(sourceSpaceId, @event.UserId) ?? @event.UserId;
            @event.ProjectId = context.IdentityMap.RemapOptional(sourceSpaceId, @event.ProjectId);
            @event.TenantId = context.IdentityMap.RemapOptional(sourceSpaceId, @event.TenantId);
            context.IdentityMap.RemapOptional(sourceSpaceId, @event.RelatedDocumentIds);

            // References are remapped before the machine check, so even events dropped below have
            // already been rewritten.
            RemapMessageReferences(context, sourceSpaceId, @event);

            // Skip events relating to machines and workers that are not part of the import
            if (EventGroup.MachineEvents.GetCategories().Contains(@event.Category) &&
                @event.GetRelatedDocumentOrDefault(machineMap).IsNullOrEmpty() &&
                @event.GetRelatedDocumentOrDefault(workerMap).IsNullOrEmpty())
            {
                Log.Warn("  Skipping Event " + source.SourceId + " : It relates to a machine or worker that was not found.  This can happen when a machine or worker is deleted or is not in the destination Octopus.");
                context.Result.Increment(ReplaceStatus.SkippedIncomplete, "Event");
                return null;
            }

            return @event;
        }

        /// <summary>
        /// Each reference keeps its StartIndex and Length, and an unmapped document id becomes
        /// "NotFound". The ToArray is needed: without it, the lazy Select would read
        /// MessageReferences after Clear and add nothing back.
        /// </summary>
        private static void RemapMessageReferences(ImportContext context, string sourceSpaceId, Event @event)
        {
            var references = @event.MessageReferences
                .Select(reference =>
                    new EventReference(context.IdentityMap.RemapOptional(sourceSpaceId, reference.ReferencedDocumentId) ?? "NotFound", reference.StartIndex,
                        reference.Length)).ToArray();

            @event.MessageReferences.Clear();
            @event.MessageReferences.AddRange(references);
        }
    }
}
