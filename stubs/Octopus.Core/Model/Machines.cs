// Stand-in of the server core: deployment targets, workers, their endpoints, worker pools, machine policies and proxies.
using System;
using Nevermore.Contracts;
using Nevermore.Mapping;

namespace Octopus.Core.Model.Machines
{
    public enum CommunicationStyle
    {
        None,
        TentaclePassive,
        TentacleActive,
        Ssh
    }

    /// <summary>How the server reaches a machine; stored inside the machine with its "$type".</summary>
    public abstract class Endpoint
    {
        public abstract CommunicationStyle CommunicationStyle { get; }
    }

    public class Proxy : IDocument, INamed, IHaveSpace
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SpaceId { get; set; }
    }

    /// <summary>Records that a deployment ran on a machine.</summary>
    public class DeploymentRelatedMachine : IId
    {
        public string Id { get; set; }
        public string DeploymentId { get; set; }
        public string MachineId { get; set; }
    }

    public class ProxyMap : DocumentMap<Proxy>
    {
        public ProxyMap()
        {
            IdPrefix = "Proxies";
        }
    }

    public class DeploymentRelatedMachineMap : DocumentMap<DeploymentRelatedMachine>
    {
        public DeploymentRelatedMachineMap()
        {
            Column(x => x.MachineId);
            Column(x => x.DeploymentId);
        }
    }
}

namespace Octopus.Core.Model.Machines.Endpoints
{
    public interface IRunsOnAWorker
    {
        string DefaultWorkerPoolId { get; set; }
    }

    public class ListeningTentacleEndpoint : Endpoint
    {
        public ListeningTentacleEndpoint(string uri, string thumbprint)
        {
            Uri = uri;
            Thumbprint = thumbprint;
        }

        public override CommunicationStyle CommunicationStyle => CommunicationStyle.TentaclePassive;
        public string Uri { get; set; }
        public string Thumbprint { get; set; }
    }

    public class PollingTentacleEndpoint : Endpoint
    {
        public PollingTentacleEndpoint(Uri uri, string thumbprint)
        {
            Uri = uri;
            Thumbprint = thumbprint;
        }

        public override CommunicationStyle CommunicationStyle => CommunicationStyle.TentacleActive;
        public Uri Uri { get; set; }
        public string Thumbprint { get; set; }
    }
}

namespace Octopus.Core.Model.Machines.DeploymentTargets
{
    public class DeploymentTarget : IDocument, INamed, IHaveSpace
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SpaceId { get; set; }
        public string MachinePolicyId { get; set; }
        public ReferenceCollection Roles { get; } = new ReferenceCollection();
        public ReferenceCollection EnvironmentIds { get; } = new ReferenceCollection();
        public ReferenceCollection TenantIds { get; } = new ReferenceCollection();
        public ReferenceCollection TenantTags { get; } = new ReferenceCollection();
        public Endpoint Endpoint { get; set; }

        public bool AppliesToRoles(ReferenceCollection roles)
        {
            return Roles.Overlaps(roles);
        }
    }

    public class DeploymentTargetMap : DocumentMap<DeploymentTarget>
    {
        public DeploymentTargetMap()
        {
            TableName = "Machine";
            IdPrefix = "Machines";
        }
    }
}

namespace Octopus.Core.Model.Machines.Workers
{
    public class Worker : IDocument, INamed, IHaveSpace
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SpaceId { get; set; }
        public string MachinePolicyId { get; set; }
        public ReferenceCollection WorkerPoolIds { get; } = new ReferenceCollection();
    }

    public class WorkerMap : DocumentMap<Worker>
    {
    }
}

namespace Octopus.Core.Model.WorkerPools
{
    public class WorkerPool : IDocument, INamed, IHaveSpace
    {
        public WorkerPool(string spaceId, string name)
        {
            SpaceId = spaceId;
            Name = name;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string SpaceId { get; set; }
        public string Description { get; set; }
        public bool IsDefault { get; set; }
    }

    public class WorkerPoolMap : DocumentMap<WorkerPool>
    {
    }
}

namespace Octopus.Core.Model.Policies
{
    public class MachinePolicy : IDocument, INamed, IHaveSpace
    {
        public MachinePolicy(string spaceId)
        {
            SpaceId = spaceId;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string SpaceId { get; set; }
        public string Description { get; set; }
        public bool IsDefault { get; set; }
        public MachineHealthCheckPolicy MachineHealthCheckPolicy { get; set; } = new MachineHealthCheckPolicy();
        public MachineConnectivityPolicy MachineConnectivityPolicy { get; set; } = new MachineConnectivityPolicy();
        public MachineCleanupPolicy MachineCleanupPolicy { get; set; } = new MachineCleanupPolicy();
        public MachineUpdatePolicy MachineUpdatePolicy { get; set; } = new MachineUpdatePolicy();
    }

    public class MachineHealthCheckPolicy
    {
        public MachineScriptPolicy TentacleEndpointHealthCheckPolicy { get; set; }
        public MachineScriptPolicy SshEndpointHealthCheckPolicy { get; set; }
    }

    public enum MachineScriptPolicyRunType
    {
        InheritFromDefault,
        Inline
    }

    public class MachineScriptPolicy
    {
        public MachineScriptPolicyRunType RunType { get; set; }
        public string ScriptBody { get; set; }
    }

    public enum MachineConnectivityBehavior
    {
        ExpectedToBeOnline,
        MayBeOfflineAndCanBeSkipped
    }

    public class MachineConnectivityPolicy
    {
        public MachineConnectivityBehavior MachineConnectivityBehavior { get; set; }
    }

    public enum DeleteMachinesBehavior
    {
        DoNotDelete,
        DeleteUnavailableMachines
    }

    public class MachineCleanupPolicy
    {
        public DeleteMachinesBehavior DeleteMachinesBehavior { get; set; }
        public TimeSpan DeleteMachinesElapsedTimeSpan { get; set; }
    }

    public enum CalamariUpdateBehavior
    {
        UpdateOnDeployment,
        UpdateOnNewMachine,
        UpdateAlways
    }

    public enum TentacleUpdateBehavior
    {
        Never,
        Update
    }

    public class MachineUpdatePolicy
    {
        public CalamariUpdateBehavior CalamariUpdateBehavior { get; set; }
        public TentacleUpdateBehavior TentacleUpdateBehavior { get; set; }
        public string TentacleUpdateAccountId { get; set; }
    }

    public class MachinePolicyMap : DocumentMap<MachinePolicy>
    {
        public MachinePolicyMap()
        {
            IdPrefix = "MachinePolicies";
        }
    }
}
