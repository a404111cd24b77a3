using System;
using System.Collections.Generic;
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Extensions;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.Users;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.ImportProcess
{
    /// <summary>
    /// Holds a "match" between the source document and its production instance in the destination.
    /// </summary>
    public class Identity
    {
        /// <summary>
        /// Private, so identities come only from the static factories. By default dependencies
        /// count as satisfied and the destination is assumed absent.
        /// </summary>
        Identity()
        {
            DependenciesSatisfied = true;
            DestinationExists = false;
            // This is ! null, because identities with no key are allowed in the system
            // ( because of all the special cases, or special case keys )
            Key = new IdentityKey(null, null);
        }

        public string Name { get; private set; }
        public IdentityKey Key { get; private set; }
        public string SourceId { set; get; }
        public string SourceSpaceId { set; get; }
        public string DestinationId { set; get; }
        public string DestinationSpaceId { set; get; }
        public bool DestinationExists { set; get; }
        public string SourceOwnerId { private set; get; }
        public Type DocumentType { private set; get; }
        public bool DependenciesSatisfied { set; get; }

        /// <summary>
        /// Describes a document that already exists in the destination, so it has no source id or
        /// owner. The key is upper-cased by IdentityKey.
        /// </summary>
        public static Identity FromDestination(string sourceSpaceId, string key, IRelationalTransaction transaction, IdentityMap identityMap, string destinationId, Type type, string name)
        {
            return new Identity {SourceId = null, DestinationId = destinationId, DocumentType = type, Name = name, Key = new IdentityKey(sourceSpaceId, key), SourceOwnerId = null};
        }

        /// <summary>
        /// Leaves Key at the constructor's empty key, with both parts null, and leaves
        /// SourceOwnerId null.
        /// </summary>
        public static Identity FromKnownMapping(string spaceId, string sourceId, string destinationId, Type type, string name)
        {
            return new Identity {SourceSpaceId = spaceId, SourceId = sourceId, DestinationId = destinationId, DocumentType = type, Name = name};
        }

        /// <summary>
        /// The destination id comes from the caller, usually from GetIdFor. Key and owner come from
        /// the key extraction for this document.
        /// </summary>
        public static Identity ForUnmatchedSourceDocument(ImportedDocument source, KeyAndOwner keyAndOwner, string id)
        {
            return new Identity
            {
                SourceId = source.SourceId,
                SourceSpaceId = source.SourceSpaceId,
                DestinationId = id,
                DocumentType = source.DocumentType,
                Name = source.Name,
                Key = keyAndOwner.Key,
                SourceOwnerId = keyAndOwner.OwnerId
            };
        }

        /// <summary>
        /// Attachments have no space or key. The name is derived from the source id, e.g. source id
        /// "a1" gives "Attachment a1".
        /// </summary>
        public static Identity ForAttachment(Type type, string sourceId, string destinationId)
        {
            return new Identity {SourceId = sourceId, DocumentType = type, DestinationId = destinationId, Name = "Attachment " + sourceId};
        }

        /// <summary>
        /// Compared case-insensitively, so "Users-Guest" also matches. Ids in this set keep the
        /// same value in the destination.
        /// </summary>
        public static readonly HashSet<string> WellKnownSpecialIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            BuiltInRepositoryConfiguration.SingletonId,
            CertificateConfiguration.GlobalId,
            Feed.BuiltIn,
            Feed.BuiltInReleases,
            License.CurrentId,
            SmtpConfiguration.SingletonId,
            Team.EveryoneTeamId,
            Team.OctopusAdministratorsTeamId,
            Team.OctopusManagersTeamId,
            Team.DefaultSpaceManagersTeamId,
            ScopedUserRole.OctopusAdministratorsSystem,
            ScopedUserRole.OctopusAdministratorsDefault,
            ScopedUserRole.OctopusManagersSystem,
            ScopedUserRole.OctopusManagersDefault,
            ScopedUserRole.OctopusSpaceManagersDefault,
            "users-guest",
            User.SystemUser.Id,
            DefaultIdentifiers.DefaultSpaceId,
            "userroles-systemadministrator",
            "userroles-systemmanager",
            "userroles-spacemanager",
            "userroles-projectviewer",
            "userroles-projectcontributor",
            "userroles-projectlead",
            "userroles-projectdeployer",
            "userroles-projectinitiator",
            "userroles-environmentviewer",
            "userroles-environmentmanager",
            "userroles-packagepublisher",
            "userroles-tenantmanager",
        };

        /// <summary>
        /// Throws if DocumentType is null. Only the type, key and name are shortened; the ids and
        /// the owner are printed in full.
        /// </summary>
        public override string ToString()
        {
            // There are quite a lot of these logged at Trace. To make console and log output easier to parse, each segment has its own max length
            return "[" + DocumentType.Name.LimitWithEllipses(24) + ", K:" + Key.Key.LimitWithEllipses(40) + ", N:'" + Name.LimitWithEllipses(12) + "', S:" + (SourceId ?? "?") + ", D:" + (DestinationId ?? "?") + ", O:" + SourceOwnerId + "]";
        }

        /// <summary>
        /// The order matters. The allocator is only called when neither rule below applies, so
        /// special ids and these document types never use up an allocated id.
        /// </summary>
        public static string GetIdFor(IdentityMap identityMap, ImportedDocument source, Func<string> allocator)
        {
            // Certain special documents get mapped to the same document name -- to differing degrees
            // As an executive decision, we hard map these so that each system experiences an equal
            // representation of the same configuration.
            if (WellKnownSpecialIds.Contains(source.SourceId))
                return source.SourceId;

            // these docs are weird and we will just always use the source id so we can reference them
            if (source.DocumentType == typeof(ApiKey) ||
                source.DocumentType == typeof(Feed) ||
                source.DocumentType == typeof(ExtensionConfiguration))
                return source.SourceId;

            return allocator();
        }
    }
}
