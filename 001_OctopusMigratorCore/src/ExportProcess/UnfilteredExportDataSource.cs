/*
 * Supplies all documents of each exported type from one relational transaction, with no filtering
 * by project or space. Most getters use one generic helper that logs which type is loading and
 * streams a query over every row of that type. The license, SMTP and server certificate are loaded
 * by fixed id, and tenant variables are queried for one tenant at a time. Many getters are
 * virtual, so a subclass can narrow what is exported and reuse the rest.
 */
using System.Collections.Generic;
using Nevermore;
using Nevermore.Contracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Configuration;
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
using Octopus.Core.Model.Environments;
using Octopus.Diagnostics;

namespace Octopus.Migrator.Core.ExportProcess
{
    public class UnfilteredExportDataSource : IExportDataSource
    {
        /// <summary>
        /// Supplied by the caller and shared by every getter; all queries and loads here run
        /// against it.
        /// </summary>
        private readonly IRelationalTransaction transaction;
        /// <summary>
        /// Uses the export controller's logger, so these loading messages appear alongside the rest
        /// of the export log.
        /// </summary>
        static readonly ILog Log = ExportController.Log;
        
        public UnfilteredExportDataSource(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        /// <summary>
        /// Logs the type name, then streams a query with no WHERE clause, so every row of that type
        /// is returned; for example, Get&lt;Team&gt;() logs "Loading Team...".
        /// </summary>
        IEnumerable<T> Get<T>() where T : class, IId
        {
            Log.Info("Loading " + typeof(T).Name + "...");
            return transaction.Query<T>().Stream();
        }

        public virtual IEnumerable<Account> GetAccounts()
        {
            return Get<Account>();
        }

        public virtual IEnumerable<ActionTemplate> GetActionTemplates()
        {
            return Get<ActionTemplate>();
        }

        public virtual IEnumerable<ActionTemplateVersion> GetActionTemplateVersions()
        {
            return Get<ActionTemplateVersion>();
        }

        /// <summary>
        /// Unlike the virtual getters, this one cannot be overridden, so a subclass always exports
        /// every API key.
        /// </summary>
        public IEnumerable<ApiKey> GetApiKeys()
        {
            return Get<ApiKey>();
        }

        /// <summary>
        /// Loads only the document with the global id instead of querying the table. Passing an
        /// array of ids gives back a sequence, which matches the return type.
        /// </summary>
        public IEnumerable<CertificateConfiguration> GetCertificateConfiguration()
        {
            Log.Info("Loading Octopus Server certificate...");

            return transaction.Load<CertificateConfiguration>(new[] { CertificateConfiguration.GlobalId });
        }

        public IEnumerable<Certificate> GetCertificates()
        {
            return Get<Certificate>();
        }

        public virtual IEnumerable<CommunityActionTemplate> GetCommunityActionTemplates()
        {
            return Get<CommunityActionTemplate>();
        }

        public virtual IEnumerable<Deployment> GetDeployments()
        {
            return Get<Deployment>();
        }

        public virtual IEnumerable<DeploymentEnvironment> GetEnvironments()
        {
            return Get<DeploymentEnvironment>();
        }

        public virtual IEnumerable<WorkerPool> GetWorkerPools()
        {
            return Get<WorkerPool>();
        }

        public IEnumerable<Event> GetEvents()
        {
            return Get<Event>();
        }

        public virtual IEnumerable<Feed> GetFeeds()
        {
            return Get<Feed>();
        }

        public virtual IEnumerable<Proxy> GetProxies()
        {
            return Get<Proxy>();
        }

        public virtual IEnumerable<LibraryVariableSet> GetLibraryVariableSets()
        {
            return Get<LibraryVariableSet>();
        }

        /// <summary>
        /// Loads the single license document by its current id and, unlike most getters, logs
        /// nothing.
        /// </summary>
        public License GetLicense()
        {
            return transaction.Load<License>(License.CurrentId);
        }

        public virtual IEnumerable<Lifecycle> GetLifecycles()
        {
            return Get<Lifecycle>();
        }

        public virtual IEnumerable<MachinePolicy> GetMachinePolicies()
        {
            return Get<MachinePolicy>();
        }

        public virtual IEnumerable<DeploymentTarget> GetMachines()
        {
            return Get<DeploymentTarget>();
        }

        public virtual IEnumerable<DeploymentRelatedMachine> GetDeploymentRelatedMachines()
        {
            return Get<DeploymentRelatedMachine>();
        }

        public virtual IEnumerable<Worker> GetWorkers()
        {
            return Get<Worker>();
        }


        public virtual IEnumerable<ProjectGroup> GetProjectGroups()
        {
            return Get<ProjectGroup>();
        }

        public virtual IEnumerable<Project> GetProjects()
        {
            return Get<Project>();
        }

        public virtual IEnumerable<Release> GetReleases()
        {
            return Get<Release>();
        }

        public IEnumerable<ServerTask> GetServerTasks()
        {
            return Get<ServerTask>();
        }

        /// <summary>
        /// Loads the single SMTP configuration document by its singleton id instead of streaming a
        /// table.
        /// </summary>
        public SmtpConfiguration GetSmtpConfiguration()
        {
            Log.Info("Loading SMTP configuration...");
            return transaction.Load<SmtpConfiguration>(SmtpConfiguration.SingletonId);
        }

        public virtual IEnumerable<Subscription> GetSubscriptions()
        {
            return Get<Subscription>();
        }

        public IEnumerable<Space> GetSpaces()
        {
            return Get<Space>();
        }

        public IEnumerable<ScopedUserRole> GetScopedUserRoles()
        {
            return Get<ScopedUserRole>();
        }

        public IEnumerable<Team> GetTeams()
        {
            return Get<Team>();
        }

        public virtual IEnumerable<Tenant> GetTenants()
        {
            return Get<Tenant>();
        }

        /// <summary>
        /// The only getter filtered by a parameter. It runs one query per tenant id, and each call
        /// logs the same message.
        /// </summary>
        public virtual IEnumerable<TenantVariable> GetTenantVariables(string tenantId)
        {
            Log.Info("Loading tenant variables...");
            return transaction
                .Query<TenantVariable>()
                .Where("[TenantId] = @tenantId")
                .Parameter("tenantId", tenantId)
                .Stream();
        }

        public IEnumerable<UserRole> GetUserRoles()
        {
            return Get<UserRole>();
        }

        public IEnumerable<User> GetUsers()
        {
            return Get<User>();
        }
    }
}
