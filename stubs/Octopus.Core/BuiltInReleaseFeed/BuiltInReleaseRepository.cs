// Stand-in of the server core: the configuration of a space's built-in release feed, from which deploy-release steps take projects.
using Octopus.Core.Model.Feed;

namespace Octopus.Core.BuiltInReleaseFeed
{
    public static class BuiltInReleaseRepository
    {
        public static Feed FeedConfiguration(string spaceId)
        {
            return new OctopusProjectFeed
            {
                Id = Feed.BuiltInReleases,
                Name = "Built-in Release Repository",
                SpaceId = spaceId
            };
        }
    }
}
