/*
 * Imports tag sets and gives each contained tag a destination id under the new tag set.
 * GetSubDocumentDestinationIdentities registers a known mapping from every source tag id to its
 * destination id. Convert then looks up each tag's id through the identity map and relies on those
 * mappings to do so.
 */
using System.Collections.Generic;
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Variables;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class TagSetImporter : ConventionBasedImporter<TagSet>
    {
        public TagSetImporter(IDocumentValidator<TagSet> validator)
            : base(validator)
        {
        }

        protected override TagSet Convert(ImportedDocument source, ImportContext context, string destinationId, TagSet existing)
        {
            var tagSet = base.Convert(source, context, destinationId, existing);
            RemapTags(tagSet, source.SourceSpaceId, context);

            return tagSet;
        }

        public override IEnumerable<Identity> GetSubDocumentDestinationIdentities(Identity tagSetIdentity, ImportedDocument tagSetSourceDocument)
        {
            var sourceTagSet = tagSetSourceDocument.As<TagSet>();
            foreach (var sourceTag in sourceTagSet.Tags)
            {
                var sourceId = sourceTag.Id;
                // Keeps only the tag-name part parsed from the source tag id and pairs it with the
                // tag set's destination id, so a tag's destination id follows its tag set.
                var destinationId = CanonicalTagName.FromParts(tagSetIdentity.DestinationId, CanonicalTagName.FromFormattedName(sourceId).TagName).FormattedName;
                yield return Identity.FromKnownMapping(tagSetSourceDocument.SourceSpaceId, sourceId, destinationId, typeof(Tag), sourceTag.Name);
            }
        }

        static void RemapTags(TagSet destination, string sourceSpaceId, ImportContext context)
        {
            foreach (var tag in destination.Tags)
            {
                tag.WithId(context.IdentityMap.Remap(sourceSpaceId, tag.Id));
            }
        }
    }
}
