// Stand-in of the server core: the server's home folder, holding its store file, master key, attachments, task logs and logs.
using System;
using System.IO;
using System.Security.Cryptography;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.BuiltInReleaseFeed;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using Octopus.Shared.Configuration;

namespace Octopus.Core.Configuration
{
    /// <summary>
    /// Every folder is created when missing, and the log also writes to Migrator.log in the Logs
    /// folder; the master key is made once and kept in the home. A new home's store starts as a new
    /// server's does: with the default space, its built-in feeds, the administrators team and the
    /// built-in user roles (ids made from their names).
    /// </summary>
    public class ServerHome : IActivityLogConfigurationStore, ILoggingConfiguration
    {
        static readonly string[] BuiltInUserRoles =
        {
            "System administrator", "System manager", "Space manager", "Project viewer", "Project contributor", "Project lead",
            "Project deployer", "Project initiator", "Environment viewer", "Environment manager", "Package publisher", "Tenant manager"
        };

        readonly string directory;

        public ServerHome(string directory)
        {
            this.directory = Path.GetFullPath(directory);
            Directory.CreateDirectory(GetLogDirectory());
            Directory.CreateDirectory(LogsDirectory);
            ConsoleLog.LogFile = Path.Combine(LogsDirectory, "Migrator.log");
            var keyFile = Path.Combine(this.directory, "masterkey");
            if (!File.Exists(keyFile))
            {
                File.WriteAllText(keyFile, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
            }
            MasterKey = new MasterKeyEncryption(Convert.FromBase64String(File.ReadAllText(keyFile)));
            var storeFile = Path.Combine(this.directory, "store.db");
            var newStore = !File.Exists(storeFile);
            Store = new RawRelationalStore(storeFile, MasterKey);
            if (newStore)
            {
                using (var transaction = Store.BeginTransaction())
                {
                    transaction.Insert(new Space { Name = "Default", IsDefault = true }, DefaultIdentifiers.DefaultSpaceId);
                    transaction.Insert(BuiltInPackageRepository.FeedConfiguration(DefaultIdentifiers.DefaultSpaceId), Feed.BuiltIn);
                    transaction.Insert(BuiltInReleaseRepository.FeedConfiguration(DefaultIdentifiers.DefaultSpaceId), Feed.BuiltInReleases);
                    transaction.Insert(new Team(null, "Octopus Administrators"), Team.OctopusAdministratorsTeamId);
                    foreach (var role in BuiltInUserRoles)
                    {
                        transaction.Insert(new UserRole { Name = role }, "userroles-" + role.Replace(" ", "").ToLowerInvariant());
                    }
                    transaction.Commit();
                }
            }
            AttachmentStore = new AttachmentStore(Path.Combine(this.directory, "Attachments"));
        }

        public IMasterKeyEncryption MasterKey { get; }
        public IRawRelationalStore Store { get; }
        public IAttachmentStore AttachmentStore { get; }
        public string LogsDirectory => Path.Combine(directory, "Logs");

        public string GetLogDirectory()
        {
            return Path.Combine(directory, "TaskLogs");
        }
    }
}
