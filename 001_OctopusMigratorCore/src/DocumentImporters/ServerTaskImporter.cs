/*
 * Imports server task documents and matches them to destination tasks by a composite key instead
 * of by id. Filter drops tasks whose source id lacks the ServerTask prefix, delete and backup
 * tasks, and tasks that completed before context.Oldest. GetKeyForSource and GetKeyForDestination
 * both build that key through MakeKey, which leaves out id-bearing arguments, so the key is the
 * same before and after ids are remapped. Convert never changes a task that already exists in the
 * destination. For a new task it remaps the environment, tenant and project ids and every argument
 * whose name ends in Id or Ids.
 */
using System;
using System.Linq;
using Nevermore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Validation;
using Octopus.CoreUtilities.Extensions;
using Octopus.Migrator.Core.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class ServerTaskImporter : ConventionBasedImporter<ServerTask>
    {
        /// <summary>
        /// Filter compares task names against these case-insensitively, and a matching task is
        /// skipped without being counted in the result.
        /// </summary>
        readonly string[] tasksToIgnore = {"delete", "backup"
        };
        public ServerTaskImporter(IDocumentValidator<ServerTask> validator)
            : base(validator)
        {
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            var task = source.As<ServerTask>();
            return new KeyAndOwner()
            {
                Key = new IdentityKey(source.SourceSpaceId, MakeKey(task)),
                OwnerId = null

            };
        }

        public override bool Filter(ImportedDocument source, ImportContext context)
        {
            if (!source.SourceId.StartsWith("ServerTask", StringComparison.InvariantCultureIgnoreCase))
            {
                Log.WarnFormat("Unusual server task Id " + source.SourceId);
                return false;
            }

            if (tasksToIgnore.Any(taskName => string.Equals(source.Name, taskName, StringComparison.InvariantCultureIgnoreCase)))
            {
                return false;
            }

            var task = source.As<ServerTask>();
            var completedTime = task.CompletedTime;
            // A task with no CompletedTime is always kept, however old it is.
            if (completedTime != null && context.Oldest > completedTime.GetValueOrDefault())
            {
                context.Result.Increment(ReplaceStatus.SkippedTooOld, "ServerTask");
                return false;
            }

            return true;
        }

        public override string GetKeyForDestination(IRelationalTransaction transaction, ServerTask destination)
        {
            return MakeKey(destination);
        }

        private string MakeKey(ServerTask task)
        {
            // Properties whose lowercased name ends in "id" or "ids" are left out, so remapping
            // those arguments in Convert cannot change the key.
            var props = task.Arguments.Properties().Where(x => !x.Name.ToLowerInvariant().EndsWith("id") && !x.Name.ToLowerInvariant().EndsWith("ids"));
            // Example: Name "Deploy", token "t1", Description "x" and arguments {ProjectId, Force:
            // true} give "Deploy_t1_" + the reduced ticks + "x" + the text of the Force property.
            // Nothing separates the ticks from the description.
            return task.Name + "_" + task.LogDifferentiationToken + "_" + task.QueueTime.UtcTicks % 3153600000000000L + task.Description + string.Join(",", props.Select(x => x.ToString()));
        }

        protected override ServerTask Convert(ImportedDocument source, ImportContext context, string destinationId, ServerTask existing)
        {
            // An existing destination task is returned as is, so a re-import never overwrites it.
            if (existing != null) return existing;
            var task = base.Convert(source, context, destinationId, null);

            task.EnvironmentId = context.IdentityMap.RemapOptional(source.SourceSpaceId, task.EnvironmentId);
            task.TenantId = context.IdentityMap.RemapOptional(source.SourceSpaceId, task.TenantId);
            task.ProjectId = context.IdentityMap.RemapOptional(source.SourceSpaceId, task.ProjectId);
            // A missing name becomes "ST" plus the current UTC ticks, so the generated name
            // differs on every run.
            task.Name = string.IsNullOrEmpty(task.Name) ? "ST" + DateTimeOffset.UtcNow.UtcTicks : task.Name;
            task.Description = task.Description ?? string.Empty;

            var original = task.Arguments.Properties().Select(a => new { a.Name, a.Value }).ToDictionary(x => x.Name, x => x.Value);
            var remapped = new System.Collections.Generic.Dictionary<string, object>();
            foreach (var kvp in original)
            {
                var argumentKey = kvp.Key;
                var errorSuffix = source.SourceId + " argument with key " + kvp.Key;
                // Each single-id argument is read as a string and remapped. A name ending in Ids
                // does not end in Id, so it falls to the next branch.
                if (argumentKey.EndsWith("Id"))
                {
                    var oldValue = kvp.Value.ToObject<string>();
                    var newValue = RemapOrLogWarning(context, oldValue, errorSuffix, source.SourceSpaceId);

                    remapped.Add(argumentKey, newValue);
                    Log.VerboseFormat(" ServerTask {0} replaced {1} with {2}", task.Id, oldValue, newValue);
                }
                else if (argumentKey.EndsWith("Ids"))
                {
                    // When the value is neither a string nor an array, the null from
                    // ReadSingleStringOrArray is stored as the argument value.
                    var oldValues = ReadSingleStringOrArray(kvp.Value);
                    var newValues = oldValues?.Select(x => RemapOrLogWarning(context, x, errorSuffix, source.SourceSpaceId)).ToArray();
                    remapped.Add(kvp.Key, newValues);
                }
                else
                {
                    remapped.Add(kvp.Key, kvp.Value);
                }
            }

            task.SetArguments(remapped);

            return task;
        }

        /// <summary>
        /// Normalises an Ids argument: an array becomes its strings, a single string becomes a
        /// one-element array, and any other token type gives null.
        /// </summary>
        static string[] ReadSingleStringOrArray(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Array:
                    return token.ToObject<string[]>();
                case JTokenType.String:
                    return new[] {token.ToString()};
                default:
                    return null;
            }
        }
    }
}
