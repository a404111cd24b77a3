// Stand-in of the server core: lifecycles and their phases, environments and accounts.
using System.Collections.Generic;
using System.Linq;
using Nevermore.Contracts;
using Nevermore.Mapping;
using Octopus.Core.Model.Environments;

namespace Octopus.Core.Model.Lifecycles
{
    public class Lifecycle : IDocument, INamed, IHaveSpace
    {
        public Lifecycle(string spaceId)
        {
            SpaceId = spaceId;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string SpaceId { get; set; }
        public List<Phase> Phases { get; set; } = new List<Phase>();

        /// <summary>
        /// The phases with the environments each one deploys to. A phase that names no environment
        /// deploys to all of them, and a lifecycle without phases is one such phase.
        /// </summary>
        public List<Phase> BuildPhaseView(List<DeploymentEnvironment> environments)
        {
            var phases = Phases.Any() ? Phases : new List<Phase> { new Phase { Name = Name } };
            return phases.Select(phase =>
                {
                    var view = new Phase { Id = phase.Id, Name = phase.Name };
                    if (!phase.AutomaticDeploymentTargets.Any() && !phase.OptionalDeploymentTargets.Any())
                    {
                        view.OptionalDeploymentTargets.UnionWith(environments.Select(e => e.Id));
                    }
                    else
                    {
                        view.AutomaticDeploymentTargets.UnionWith(phase.AutomaticDeploymentTargets);
                        view.OptionalDeploymentTargets.UnionWith(phase.OptionalDeploymentTargets);
                    }
                    return view;
                })
                .ToList();
        }
    }

    public class Phase
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public ReferenceCollection AutomaticDeploymentTargets { get; } = new ReferenceCollection();
        public ReferenceCollection OptionalDeploymentTargets { get; } = new ReferenceCollection();
    }

    public class LifecycleMap : DocumentMap<Lifecycle>
    {
    }
}

namespace Octopus.Core.Model.Environments
{
    public class DeploymentEnvironment : IDocument, INamed, IHaveSpace
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SpaceId { get; set; }
    }

    public class DeploymentEnvironmentMap : DocumentMap<DeploymentEnvironment>
    {
        public DeploymentEnvironmentMap()
        {
            IdPrefix = "Environments";
        }
    }
}

namespace Octopus.Core.Model.Environments.Accounts
{
    public class Account : IDocument, INamed, IHaveSpace
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SpaceId { get; set; }
        public ReferenceCollection EnvironmentIds { get; } = new ReferenceCollection();
        public ReferenceCollection TenantIds { get; } = new ReferenceCollection();
        public ReferenceCollection TenantTags { get; } = new ReferenceCollection();
    }

    public class AccountMap : DocumentMap<Account>
    {
    }
}
