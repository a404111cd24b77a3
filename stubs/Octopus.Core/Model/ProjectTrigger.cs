// Stand-in of the server core: project triggers and their filters.
using Nevermore.Contracts;
using Nevermore.Mapping;
using Octopus.Core.Resources.Triggers;

namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    public class ProjectTrigger : IDocument, INamed, IHaveSpace
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SpaceId { get; set; }
        public string ProjectId { get; set; }
        public TriggerFilter Filter { get; set; }
    }

    public abstract class TriggerFilter
    {
        public abstract TriggerFilterType FilterType { get; }
    }

    /// <summary>Fires when a machine in the given environments (and roles) becomes available.</summary>
    public class MachineFilter : TriggerFilter
    {
        public override TriggerFilterType FilterType => TriggerFilterType.MachineFilter;
        public ReferenceCollection EnvironmentIds { get; } = new ReferenceCollection();
        public ReferenceCollection Roles { get; } = new ReferenceCollection();
    }

    public class ProjectTriggerMap : DocumentMap<ProjectTrigger>
    {
        public ProjectTriggerMap()
        {
            Column(x => x.ProjectId);
        }
    }
}
