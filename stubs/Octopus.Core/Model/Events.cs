// Stand-in of the server core: audit events, their builder and store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Nevermore;
using Nevermore.Contracts;
using Nevermore.Mapping;

namespace Octopus.Core.Model.Events
{
    public class Event : IId
    {
        public string Id { get; set; }
        public EventCategory Category { get; set; }
        public DateTimeOffset Occurred { get; set; }
        public string Message { get; set; }
        public List<EventReference> MessageReferences { get; set; } = new List<EventReference>();
        public string Details { get; set; }
        public string Username { get; set; }
        public string UserId { get; set; }
        public string ProjectId { get; set; }
        public string EnvironmentId { get; set; }
        public string TenantId { get; set; }
        public ReferenceCollection RelatedDocumentIds { get; } = new ReferenceCollection();

        /// <summary>Starts an event of the category, related to the given document if there is one.</summary>
        public static EventBuilder Build(EventCategory category, IId relatedDocument = null)
        {
            var builder = new EventBuilder(category);
            if (relatedDocument != null)
                builder.RelatedDocumentIds.Add(relatedDocument.Id);
            return builder;
        }

        /// <summary>The first related document whose id has the map's prefix ("Machines-12" for the Machines map), or null.</summary>
        public string GetRelatedDocumentOrDefault(DocumentMap map)
        {
            return RelatedDocumentIds.FirstOrDefault(id => id.StartsWith(map.IdPrefix + "-", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Builds an event's message; each reference marks where a document's name stands in it.</summary>
    public class EventBuilder
    {
        readonly EventCategory category;
        readonly StringBuilder message = new StringBuilder();
        readonly List<EventReference> references = new List<EventReference>();
        string details;

        public EventBuilder(EventCategory category)
        {
            this.category = category;
        }

        public ReferenceCollection RelatedDocumentIds { get; } = new ReferenceCollection();

        public EventBuilder Append(string text)
        {
            message.Append(text);
            return this;
        }

        public EventBuilder AppendReference(string name, string documentId)
        {
            references.Add(new EventReference(documentId, message.Length, (name ?? "").Length));
            message.Append(name);
            if (documentId != null)
                RelatedDocumentIds.Add(documentId);
            return this;
        }

        public EventBuilder WithDetails(string details)
        {
            this.details = details;
            return this;
        }

        public Event Build()
        {
            var evt = new Event
            {
                Category = category,
                Occurred = DateTimeOffset.Now,
                Message = message.ToString(),
                MessageReferences = references.ToList(),
                Details = details
            };
            evt.RelatedDocumentIds.UnionWith(RelatedDocumentIds);
            return evt;
        }
    }

    public class EventReference
    {
        public EventReference(string referencedDocumentId, int startIndex, int length)
        {
            ReferencedDocumentId = referencedDocumentId;
            StartIndex = startIndex;
            Length = length;
        }

        public string ReferencedDocumentId { get; }
        public int StartIndex { get; }
        public int Length { get; }
    }

    public enum EventCategory
    {
        Created,
        Modified,
        Deleted,
        BackupCompleted,
        MachineAdded,
        MachineHealthy,
        MachineUnhealthy,
        MachineUnavailable
    }

    public enum EventGroup
    {
        MachineEvents
    }

    public static class EventGroupExtensions
    {
        public static IEnumerable<EventCategory> GetCategories(this EventGroup group)
        {
            switch (group)
            {
                case EventGroup.MachineEvents:
                    return new[] { EventCategory.MachineAdded, EventCategory.MachineHealthy, EventCategory.MachineUnhealthy, EventCategory.MachineUnavailable };
                default:
                    throw new ArgumentOutOfRangeException(nameof(group));
            }
        }
    }

    public interface IEventStore
    {
        void Store(IRelationalTransaction transaction, Event evt);
    }

    /// <summary>Inserts the event in the given transaction, so it is kept only if that commits.</summary>
    public class EventStore : IEventStore
    {
        public void Store(IRelationalTransaction transaction, Event evt)
        {
            transaction.Insert(evt);
        }
    }

    public class EventMap : DocumentMap<Event>
    {
    }
}
