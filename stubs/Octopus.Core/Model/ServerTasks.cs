// Stand-in of the server core: server tasks and the artifacts they collect.
using System;
using System.Collections.Generic;
using Nevermore.Contracts;
using Nevermore.Mapping;
using Newtonsoft.Json.Linq;

namespace Octopus.Core.Model.ServerTasks
{
    /// <summary>
    /// A task run by the server, such as "Deploy"; its log is the file named by its id. A task of
    /// a space (a deployment) carries the space's id; a task of the whole server (a health check,
    /// a backup) carries none.
    /// </summary>
    [CanBeInSystemPartition]
    public class ServerTask : IId, IHaveSpace
    {
        public string Id { get; set; }
        public string SpaceId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ProjectId { get; set; }
        public string EnvironmentId { get; set; }
        public string TenantId { get; set; }
        public JObject Arguments { get; set; } = new JObject();
        public string LogDifferentiationToken { get; set; }
        public DateTimeOffset QueueTime { get; set; }
        public DateTimeOffset? CompletedTime { get; set; }

        public void SetArguments(IDictionary<string, object> arguments)
        {
            Arguments = JObject.FromObject(arguments);
        }
    }

    public class Artifact : IId
    {
        public string Id { get; set; }
        public string Filename { get; set; }
        public DateTimeOffset Created { get; set; }
        public string ServerTaskId { get; set; }
        public string ProjectId { get; set; }
        public string EnvironmentId { get; set; }
        public string TenantId { get; set; }
    }

    public class ServerTaskMap : DocumentMap<ServerTask>
    {
        public ServerTaskMap()
        {
            Column(x => x.ProjectId);
        }
    }

    public class ArtifactMap : DocumentMap<Artifact>
    {
    }
}
