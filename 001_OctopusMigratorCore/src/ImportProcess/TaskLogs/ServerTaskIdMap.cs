using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Migrator.Core.ImportProcess.TaskLogs
{
    /// <summary>
    /// Finds the destination id of the server task a log belongs to. A log names its task by id
    /// alone, but a task whose document carried a space id is identified in that space, where a
    /// lookup in the null space never finds it; so the server-task identities of every space are
    /// read, once, when the first id is asked for (the documents are identified by then).
    /// </summary>
    class ServerTaskIdMap
    {
        readonly Lazy<Dictionary<string, string>> destinationIds;

        public ServerTaskIdMap(ImportContext context)
        {
            destinationIds = new Lazy<Dictionary<string, string>>(() => context.IdentityMap.Identities
                .Where(i => i.DocumentType == typeof(ServerTask) && i.SourceId != null && i.DestinationId != null)
                .GroupBy(i => i.SourceId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().DestinationId, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Null when no imported server task has this id, or when its task was given no
        /// destination id (with only logs, a task that is not already in the destination).
        /// </summary>
        public string RemapOptional(string sourceId)
        {
            return destinationIds.Value.TryGetValue(sourceId, out var destinationId) ? destinationId : null;
        }
    }
}
