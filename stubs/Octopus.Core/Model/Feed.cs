// Stand-in of the server core: package feeds (one table for every kind, told apart by "$type").
using Nevermore.Contracts;
using Nevermore.Mapping;
using Octopus.Shared.Model;

namespace Octopus.Core.Model.Feed
{
    public enum FeedType
    {
        None,
        BuiltIn,
        NuGet,
        OctopusProject
    }

    public class Feed : IDocument, INamed, IHaveSpace
    {
        public const string BuiltIn = "feeds-builtin";
        public const string BuiltInReleases = "feeds-builtin-releases";

        public string Id { get; set; }
        public string Name { get; set; }
        public string SpaceId { get; set; }
        public FeedType FeedType { get; set; }
        public string Username { get; set; }

        [Encrypted]
        public string Password { get; set; }
    }

    public interface IFeedWithUri
    {
        string FeedUri { get; }
    }

    public class NuGetFeed : Feed, IFeedWithUri
    {
        public NuGetFeed(string spaceId, string name, string feedUri)
        {
            SpaceId = spaceId;
            Name = name;
            FeedUri = feedUri;
        }

        public string FeedUri { get; set; }
    }

    /// <summary>The feed of a space's releases, which deploy-release steps take their "package" (a project) from.</summary>
    public class OctopusProjectFeed : Feed
    {
        public OctopusProjectFeed()
        {
            FeedType = FeedType.OctopusProject;
        }
    }

    public class FeedMap : DocumentMap<Feed>
    {
        public FeedMap()
        {
            Column(x => x.FeedType);
            Column(x => x.SpaceId);
        }
    }
}
