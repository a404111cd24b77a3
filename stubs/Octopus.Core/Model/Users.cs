// Stand-in of the server core: users, roles, teams, scoped roles, API keys and invitations.
using System.Collections.Generic;
using Nevermore.Contracts;
using Nevermore.Mapping;

namespace Octopus.Core.Model.Users
{
    public class User : IDocument, INamed
    {
        public static readonly User SystemUser = new User { Id = "users-system", Username = "system", DisplayName = "System" };

        public string Id { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }

        /// <summary>The username, which identifies a user across servers.</summary>
        public string Name => Username;
    }

    public class UserRole : IDocument, INamed
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<string> GrantedSpacePermissions { get; set; } = new List<string>();
        public List<string> GrantedSystemPermissions { get; set; } = new List<string>();
    }

    [CanBeInSystemPartition]
    public class Team : IDocument, INamed, IHaveSpace
    {
        public const string EveryoneTeamId = "teams-everyone";
        public const string OctopusAdministratorsTeamId = "teams-administrators";
        public const string OctopusManagersTeamId = "teams-managers";
        public const string SpaceManagersTeamIdPrefix = "teams-spacemanagers-";
        public const string DefaultSpaceManagersTeamId = SpaceManagersTeamIdPrefix + DefaultIdentifiers.DefaultSpaceId;
        public const string SpaceManagerTeamName = "Space Managers";

        public Team(string spaceId, string name)
        {
            SpaceId = spaceId;
            Name = name;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string SpaceId { get; set; }
        public ReferenceCollection MemberUserIds { get; } = new ReferenceCollection();

        /// <summary>Each space has one space managers team, whose id is made from the space's.</summary>
        public static string SpaceManagersTeamIdFor(string spaceId)
        {
            return SpaceManagersTeamIdPrefix + spaceId;
        }
    }

    /// <summary>A role granted to a team, in a space (or the system when SpaceId is null), limited by the scope lists.</summary>
    [CanBeInSystemPartition]
    public class ScopedUserRole : IId, IHaveSpace
    {
        public const string OctopusAdministratorsSystem = "scopeduserroles-administrators-system";
        public const string OctopusAdministratorsDefault = "scopeduserroles-administrators-default";
        public const string OctopusManagersSystem = "scopeduserroles-managers-system";
        public const string OctopusManagersDefault = "scopeduserroles-managers-default";
        public const string OctopusSpaceManagersDefault = "scopeduserroles-spacemanagers-default";

        public string Id { get; set; }
        public string SpaceId { get; set; }
        public string TeamId { get; set; }
        public string UserRoleId { get; set; }
        public ReferenceCollection ProjectGroupIds { get; } = new ReferenceCollection();
        public ReferenceCollection ProjectIds { get; } = new ReferenceCollection();
        public ReferenceCollection EnvironmentIds { get; } = new ReferenceCollection();
        public ReferenceCollection TenantIds { get; } = new ReferenceCollection();
    }

    public class ApiKey : IId
    {
        public string Id { get; set; }
        public string UserId { get; set; }
        public string ApiKeyHashed { get; set; }
    }

    public class Invitation : IId
    {
        public string Id { get; set; }
    }

    public class UserMap : DocumentMap<User>
    {
    }

    public class UserRoleMap : DocumentMap<UserRole>
    {
    }

    public class TeamMap : DocumentMap<Team>
    {
    }

    public class ScopedUserRoleMap : DocumentMap<ScopedUserRole>
    {
    }

    public class ApiKeyMap : DocumentMap<ApiKey>
    {
    }

    public class InvitationMap : DocumentMap<Invitation>
    {
    }
}
