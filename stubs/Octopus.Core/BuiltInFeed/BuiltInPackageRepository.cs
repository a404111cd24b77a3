// Stand-in of the server core: the configuration of a space's built-in package feed.
using Octopus.Core.Model.Feed;

namespace Octopus.Core.BuiltInFeed
{
    public static class BuiltInPackageRepository
    {
        public static Feed FeedConfiguration(string spaceId)
        {
            return new Feed
            {
                Id = Feed.BuiltIn,
                Name = "Built-in Package Repository",
                SpaceId = spaceId,
                FeedType = FeedType.BuiltIn
            };
        }
    }
}
