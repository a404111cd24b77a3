using System;
using Newtonsoft.Json;
using Nevermore.Contracts;
using Octopus.Shared.Model;

namespace Octopus.Migrator.Core.ExportProcess
{
    /// <summary>
    /// Stored with the export to record which server and database version produced it.
    /// </summary>
    public class ServerMetadata : IDocument
    {
        public const string MagicValue = "Hello";

        /// <summary>
        /// Used when reading back, where the database version arrives as a string such as "3.4.1".
        /// The parameters are named after the JSON properties they are read from.
        /// </summary>
        [JsonConstructor]
        public ServerMetadata(string name, string databaseVersion, DateTimeOffset created)
            : this(name, new Version(databaseVersion), created)
        {
        }

        public ServerMetadata(string serverName, Version databaseVersion, DateTimeOffset createdDateTimeOffset)
        {
            Id = serverName;
            Name = serverName;
            Hello = MagicValue; // This is only here for backwards compat in the import tool. Old versions might need to read it, so this cannot be removed

            DatabaseVersion = databaseVersion.ToString(3);
            Created = createdDateTimeOffset;
        }

        public string Id { get; }
        public string Name { get; }
        public DateTimeOffset Created { get; private set; }
        public string DatabaseVersion { get; set; }

        /// <summary>
        /// Held encrypted; it holds a known constant.
        /// </summary>
        [Encrypted]
        public string Hello { get; private set; }

        /// <summary>
        /// The stored string is parsed again on each call, so it must stay a valid version string.
        /// </summary>
        public bool IsDatabaseEarlierThan(Version version)
        {
            return Version.Parse(DatabaseVersion) < version;
        }
    }
}
