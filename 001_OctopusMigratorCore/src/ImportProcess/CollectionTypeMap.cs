/*
 * Turns a collection name, in singular or plural form, into the model type its documents belong
 * to. GetType is one case-sensitive string switch, so "users" or "USERS" matches nothing. Unknown
 * names and the backup configuration collections both return null, so a caller cannot tell a
 * skipped collection from an unrecognised one by the result alone. Most names match their type,
 * but a few map to types with other names, such as certificates and machines.
 */
using System;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Maintenance;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Schedules;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Model.Upgrades;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Model.WorkerPools;

namespace Octopus.Migrator.Core.ImportProcess
{
    public class CollectionTypeMap
    {
        /// <summary>
        /// A null collectionName matches no case and, like any other unlisted name, reaches the
        /// final return of null rather than throwing.
        /// </summary>
        public Type GetType(string collectionName)
        {
            switch (collectionName)
            {
                // Each type has two labels, the singular and the plural collection name, sharing
                // one return.
                case "Artifact" :
                case "Artifacts" :
                    return typeof(Artifact);
                // Certificate collections map to CertificateConfiguration rather than to a type
                // named after the collection.
                case "Certificate" :
                case "Certificates" :
                    return typeof(CertificateConfiguration);
                case "SmtpConfiguration" :
                case "SmtpConfigurations" :
                    return typeof(SmtpConfiguration);
                case "MaintenanceConfiguration" :
                case "MaintenanceConfigurations" :
                    return typeof(MaintenanceConfiguration);
                case "BuiltInRepositoryConfiguration" :
                case "BuiltInRepositoryConfigurations" :
                    return typeof(BuiltInRepositoryConfiguration);
                case "UserRole" :
                case "UserRoles" :
                    return typeof(UserRole);
                case "User" :
                case "Users" :
                    return typeof(User);
                case "DeploymentEnvironment" :
                case "DeploymentEnvironments" :
                    return typeof(DeploymentEnvironment);
                case "ProjectGroup" :
                case "ProjectGroups" :
                    return typeof(ProjectGroup);
                case "Feed" :
                case "Feeds" :
                    return typeof(Feed);
                case "ActionTemplate" :
                case "ActionTemplates" :
                    return typeof(ActionTemplate);
                case "Lifecycle" :
                case "Lifecycles" :
                    return typeof(Lifecycle);
                // Machines become DeploymentTarget documents; workers have their own collection
                // names further down and map to Worker instead.
                case "Machine" :
                case "Machines" :
                    return typeof(DeploymentTarget);
                case "MachinePolicy" :
                case "MachinePolicies" :
                    return typeof(MachinePolicy);
                case "Subscription" :
                case "Subscriptions" :
                    return typeof(Subscription);
                case "ApiKey" :
                case "ApiKeys" :
                    return typeof(ApiKey);
                case "Project" :
                case "Projects" :
                    return typeof(Project);
                case "ProjectTrigger" :
                case "ProjectTriggers" :
                    return typeof(ProjectTrigger);
                case "Release" :
                case "Releases" :
                    return typeof(Release);
                case "Event" :
                case "Events" :
                    return typeof(Event);
                case "Deployment" :
                case "Deployments" :
                    return typeof(Deployment);
                case "LibraryVariableSet" :
                case "LibraryVariableSets" :
                    return typeof(LibraryVariableSet);
                case "DashboardConfiguration" :
                case "DashboardConfigurations" :
                    return typeof(DashboardConfiguration);
                case "Space" :
                case "Spaces" :
                    return typeof(Space);
                case "ScopedUserRole" :
                case "ScopedUserRoles" :
                    return typeof(ScopedUserRole);
                case "Team" :
                case "Teams" :
                    return typeof(Team);
                case "License" :
                case "Licenses" :
                    return typeof(License);
                case "ServerTask" :
                case "ServerTasks" :
                    return typeof(ServerTask);
                case "BackupConfiguration" :
                case "BackupConfigurations" :
                    // These can be skipped directly from the migration
                    return null;
                // These follow the skipped backup case, but their position has no effect on
                // matching, since each string label in the switch is distinct.
                case "DeploymentProcess" :
                case "DeploymentProcesses" :
                    return typeof(DeploymentProcess);
                case "VariableSet" :
                case "VariableSets" :
                    return typeof(VariableSet);
                // Upgrade availability and upgrade configuration are separate collections mapping
                // to two distinct types.
                case "UpgradeAvailability" :
                case "UpgradeAvailabilities" :
                    return typeof(UpgradeAvailability);
                case "UpgradeConfiguration" :
                case "UpgradeConfigurations" :
                    return typeof(UpgradeConfiguration);
                case "ScheduleConfiguration" :
                case "ScheduleConfigurations" :
                    return typeof(ScheduleConfiguration);
                case "Invitation" :
                case "Invitations" :
                    return typeof(Invitation);
                // Worker and WorkerPool use the same singular-or-plural pairing as the other
                // cases, e.g. both "Worker" and "Workers" yield typeof(Worker).
                case "Worker":
                case "Workers":
                    return typeof(Worker);
                case "WorkerPool":
                case "WorkerPools":
                    return typeof(WorkerPool);
            }

            // Reached for any name without a case, e.g. "Tenants" returns null here even though
            // "Team" and "Teams" are listed.
            return null;
        }
    }
}
