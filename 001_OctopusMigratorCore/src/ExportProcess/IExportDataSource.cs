/*
 * Read side of a migration export. It exposes one accessor per kind of stored document: projects,
 * environments, machines, workers, accounts, releases, deployments, server tasks, users, teams,
 * certificates and more. Almost all return sequences. The license and the SMTP configuration come
 * back as single objects, and tenant variables are fetched for one tenant at a time.
 */
using System.Collections.Generic;
using Octopus.Core.Model;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Model.WorkerPools;

namespace Octopus.Migrator.Core.ExportProcess
{
    public interface IExportDataSource
    {
        IEnumerable<Project> GetProjects();
        IEnumerable<ProjectGroup> GetProjectGroups();
        IEnumerable<Lifecycle> GetLifecycles();
        
        IEnumerable<DeploymentEnvironment> GetEnvironments();
        IEnumerable<WorkerPool> GetWorkerPools();
        IEnumerable<Tenant> GetTenants();
        IEnumerable<LibraryVariableSet> GetLibraryVariableSets();
        IEnumerable<Feed> GetFeeds();
        IEnumerable<Proxy> GetProxies();
        IEnumerable<CommunityActionTemplate> GetCommunityActionTemplates();
        IEnumerable<ActionTemplate> GetActionTemplates();
        /// <summary>
        /// Deployment targets are exposed under the name GetMachines.
        /// </summary>
        IEnumerable<DeploymentTarget> GetMachines();
        IEnumerable<DeploymentRelatedMachine> GetDeploymentRelatedMachines();
        IEnumerable<Worker> GetWorkers();

        IEnumerable<MachinePolicy> GetMachinePolicies();
        IEnumerable<Subscription> GetSubscriptions();
        IEnumerable<Account> GetAccounts();
        IEnumerable<Release> GetReleases();
        IEnumerable<Deployment> GetDeployments();

        /// <summary>
        /// Unlike the other accessors, this one is queried per tenant, so callers pass each
        /// tenant's id.
        /// </summary>
        IEnumerable<TenantVariable> GetTenantVariables(string tenantId);

        IEnumerable<ServerTask> GetServerTasks();
        IEnumerable<Event> GetEvents();
        IEnumerable<ScopedUserRole> GetScopedUserRoles();
        IEnumerable<Space> GetSpaces();
        IEnumerable<Team> GetTeams();
        IEnumerable<User> GetUsers();
        IEnumerable<CertificateConfiguration> GetCertificateConfiguration();
        IEnumerable<UserRole> GetUserRoles();
        IEnumerable<ApiKey> GetApiKeys();
        /// <summary>
        /// License and SMTP configuration are single objects rather than sequences.
        /// </summary>
        License GetLicense();
        SmtpConfiguration GetSmtpConfiguration();
        IEnumerable<Certificate> GetCertificates();
        IEnumerable<ActionTemplateVersion> GetActionTemplateVersions();
    }
}
