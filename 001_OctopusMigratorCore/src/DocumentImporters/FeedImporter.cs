/*
 * Converts imported feeds. Legacy backups are read straight as NuGet feeds with the destination
 * id, and other backups go through the base conversion. A result of the plain Feed type is rebuilt
 * as a NuGet feed, a blank SpaceId gets the default space, and the built-in feed with FeedType
 * None is set to BuiltIn.
 */
using System;
using Octopus.Core.Model;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Packages;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;
using Octopus.Migrator.Core.ImportProcess.SourceProviders;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class FeedImporter : ConventionBasedImporter<Feed>
    {
        public FeedImporter(IDocumentValidator<Feed> validator) : base(validator)
        {
        }

        protected override Feed Convert(ImportedDocument source, ImportContext context, string destinationId, Feed existing)
        {
            var feed = context.Backup is LegacyOctopusBackup 
                ? source.As<NuGetFeed>().WithId(destinationId) 
                : base.Convert(source, context, destinationId, existing);

            // Convert feeds of the base type into NuGet feeds
            if (feed.GetType() == typeof(Feed))
            {
                // Only space, name, URI, username and password are carried over, and the URI is
                // null unless the feed implements IFeedWithUri. Other fields of the base feed are
                // not copied, and the id is restored with WithId.
                var newNuGetFeed = new NuGetFeed(feed.SpaceId, feed.Name, (feed as IFeedWithUri)?.FeedUri)
                {   
                    Password = feed.Password,
                    Username = feed.Username
                };
                feed = newNuGetFeed.WithId(feed.Id);
            }

            // Null, empty or whitespace space ids become the default space id, and any other value
            // is kept.
            feed.SpaceId = String.IsNullOrWhiteSpace(feed.SpaceId) ? DefaultIdentifiers.DefaultSpaceId : feed.SpaceId;
            if (feed.Id == Feed.BuiltIn)
            {
#pragma warning disable PAPI0001
                if (feed.FeedType == FeedType.None)
                {
                    feed.FeedType = FeedType.BuiltIn;
                }
#pragma warning restore PAPI0001
            }

            return feed;
        }
    }
}
