/*
 * Keeps the correspondence between documents read from an import source and documents already in
 * the destination database, so that ids inside imported data can be rewritten to destination ids.
 * AddDestinationDocument registers destination documents under keys supplied by their importer,
 * and MatchImportedDocument pairs each source document with an identity of the same key and a
 * compatible type, or creates a new identity with a freshly chosen destination id. Identities live
 * in a dictionary of lists by key. Two lookups by space and source id are built lazily from that
 * dictionary and discarded whenever an identity is added, removed or claimed by a source. The
 * Remap methods and TranslateId read those lookups to turn source ids into destination ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Nevermore.Contracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Installation;
using Octopus.Diagnostics;
using Octopus.Shared;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.ImportProcess
{
    public class IdentityMap : IIdentityMap
    {
        private readonly IRelationalTransaction transaction;

        /// <summary>
        /// Several identities may share one key; matching tells them apart by DocumentType.
        /// </summary>
        private readonly Dictionary<IdentityKey, List<Identity>> identities =
            new Dictionary<IdentityKey, List<Identity>>();

        private readonly ILogWithContext log = Log.Octopus();

        public IdentityMap(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        public IEnumerable<Identity> Identities => identities.Values.SelectMany(v => v);
        /// <summary>
        /// Cache built on demand by SourceIdLookup; every change to an identity's key list or
        /// source id sets it back to null so the next read rebuilds it.
        /// </summary>
        private ILookup<IdentityKey, Identity> sourceIdLookup;

        /// <summary>
        /// MatchImportedDocument keeps a key starting with this prefix as the destination id when
        /// no identity matches it.
        /// </summary>
        public const string ToBeMatchedPrefix = "$";
        private ILookup<IdentityKey, Identity> sourceIdRemap;

        /// <summary>
        /// For each identity whose source id starts with prefix, swaps its owner's source id inside
        /// the id for the owner's destination id. For example, with source id "Thing-Projects-1",
        /// owner "Projects-1" and the owner remapped to "Projects-7", the case-insensitive replace
        /// of "-Projects-1" gives "Thing-Projects-7".
        /// </summary>
        public void TranslateId(string prefix)
        {
            // Snapshot with ToList, because the loop can remove identities from the dictionary's
            // lists, which would break a live enumeration.
            var identitiesToBeTranslated = Identities.Where(i => i.SourceId != null && i.SourceId.StartsWith(prefix)).ToList();
            foreach (var identity in identitiesToBeTranslated)
            {
                var ownerId = identity.SourceOwnerId;
                if (ownerId == null)
                {
                    throw new ArgumentNullException($"SourceOwnerId for {identity.SourceId} not set");
                }

                // Optional remap, so an owner with no mapping yields null here instead of
                // throwing.
                var newOwnerId = Remap(identity.SourceSpaceId, ownerId.ToUpperInvariant(), true);

                if (newOwnerId == null)
                {
                    // The identity stays in the map with its old destination id and is only
                    // flagged.
                    identity.DependenciesSatisfied = false;
                    log.Warn($"  Did not satisfy dependencies for {ownerId} on {identity.SourceId}");
                    continue;
                }

                var destinationId = System.Text.RegularExpressions.Regex.Replace(
                    identity.SourceId,
                    "-" + ownerId,
                    "-" + newOwnerId,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // If another identity already owns the computed destination id, that one takes
                // over this source id, and the translated identity is dropped from its key list.
                var existing = Identities.FirstOrDefault(i => i.DestinationId == destinationId);
                if (existing != null)
                {
                    log.VerboseFormat("  Taking over existing identity {0}", existing);
                    AssignSourceToIdentity(identity.SourceId, identity.SourceSpaceId, existing);
                    log.VerboseFormat("  And abandoning {0}", identity);
                    identities[identity.Key].Remove(identity);
                    // Removing an identity changes the indexed data, so both lookups must be
                    // rebuilt.
                    sourceIdLookup = null;
                    sourceIdRemap = null;
                }
                else
                {
                    log.VerboseFormat("  Updating destinationId from {0} to {1}", identity.DestinationId,  destinationId);
                    identity.DestinationId = destinationId;
                    log.VerboseFormat("  Translated {0} to {1}", identity.SourceId, identity.DestinationId);
                }
            }
        }

        /// <summary>
        /// Finds the single identity registered under the document's source space and source id
        /// whose type is the document's type or one of its base types. No match and more than one
        /// match both throw.
        /// </summary>
        public Identity Lookup(ImportedDocument source)
        {
            var sourceType = source.DocumentType;
            var identityKey = new IdentityKey(source.SourceSpaceId, source.SourceId);
            var matches = SourceIdLookup[identityKey].Where(i => i.DocumentType.IsAssignableFrom(sourceType))
                .GetEnumerator();
            if (!matches.MoveNext())
            {
                throw new ControlledFailureException("Did not find " + source.DocumentType.Name + " '" + source.SourceId + "', likely a key collision error");
            }

            var identity = matches.Current;
            if (matches.MoveNext())
                throw new Exception("Found more than one source document " + source.DocumentType.Name +
                                    " with the same ID '" + source.SourceId + "', please fix it");

            return identity;
        }

        /// <summary>
        /// Finds the identity for a source document by the key its importer computes, creates one
        /// if none fits, then registers the importer's sub-document identities for it. allocator is
        /// only used when a new non-prefixed destination id is needed.
        /// </summary>
        public Identity MatchImportedDocument(ImportContext context, IImporter importer, ImportedDocument source,
            Func<string> allocator)
        {
            var result = importer.GetKeyForSource(source, context);
            var sourceType = source.DocumentType;
            // A key seen for the first time is treated as an empty list, so the no-match branch
            // below runs.
            if (!identities.TryGetValue(result.Key, out var identityMatches))
            {
                identityMatches = new List<Identity>(0);
            }
            //the documenttype might be the base-type, so the document we are trying to import might be a derived type
            //then we are okay, because the import handles the subtle cases
            using (var matches = identityMatches.Where(i => i.DocumentType.IsAssignableFrom(sourceType)).GetEnumerator())
            {
                Identity matchedIdentity;
                if (!matches.MoveNext())
                {
                    string destinationId;

                    //keys that begin with '$' are imported documents that don't have a matching doc in the destination, and we want to keep that $ prefixed id
                    if (result.Key.Key.StartsWith(ToBeMatchedPrefix, StringComparison.InvariantCultureIgnoreCase))
                    {
                        destinationId = result.Key.Key;
                    }
                    else
                    {
                        // Otherwise Identity.GetIdFor picks the destination id, possibly through
                        // allocator.
                        destinationId = Identity.GetIdFor(this, source, allocator);
                    }

                    var id = Identity.ForUnmatchedSourceDocument(source, result, destinationId);
                    AddIdentity(id);
                    log.VerboseFormat("  Identify:Add {0}", id);
                    matchedIdentity = id;
                }
                else
                {
                    var existingIdentity = matches.Current;
                    matchedIdentity = existingIdentity;
                    // Extra matches are only logged; the first one is used.
                    if (matches.MoveNext())
                    {
                        log.ErrorFormat("  Matched more than one key '{0}' in database for {1}",
                            result.Key.Key.LimitWithEllipses(42), source.SourceId);
                    }

                    // When a different source has already claimed this identity, an error and
                    // explanation go into the import result, and the already-claimed identity is
                    // still returned.
                    if (!AssignSourceToIdentity(source.SourceId, source.SourceSpaceId, existingIdentity))
                    {
                        context.Result.AddError($"Two source objects have same key '{existingIdentity.Key}' {existingIdentity.SourceId} {source.SourceId}, only the first one will be imported");
                        context.Result.AddExplanation("'Two source objects have the same key' typically happens when two artifacts or events wth the same name occur at exactly the same time. For the purposes of matching imported documents against existing documents Migrator needs a unique key but could not get one. This problem typically occurs in historical data and can safely be ignored.");
                    }
                    else
                    {
                        if (existingIdentity.Name != source.Name)
                            log.VerboseFormat("  Identify:Match {0} {1}", existingIdentity,
                                $" (now named '{source.Name}' was '{existingIdentity.Name}')");
                        else
                            log.VerboseFormat("  Identify:Match {0} {1}", existingIdentity, "");
                    }
                }

                // Sub-document identities pass through AddIdentity, which also resets the lookups.
                var importerIdentities = importer.GetSubDocumentDestinationIdentities(matchedIdentity, source);

                foreach (var innerIdentity in importerIdentities)
                {
                    AddIdentity(innerIdentity);
                }

                return matchedIdentity;
            }
        }

        /// <summary>
        /// Claims identity for a source document. Returns true when the identity was unclaimed, and
        /// then records the source id and space, or when it already holds the same source id and
        /// space. Any other claim returns false and leaves the identity unchanged. The comparisons
        /// are ordinal and case-sensitive.
        /// </summary>
        private bool AssignSourceToIdentity(string sourceId, string sourceSpaceId, Identity identity)
        {
            if (identity.SourceId == null)
            {
                identity.SourceId = sourceId;
                identity.SourceSpaceId = sourceSpaceId;

                // Invalidate the map since we modified the indexed value
                sourceIdLookup = null;
                sourceIdRemap = null;
                return true;
            }

            // A differing id or space counts as a clash.
            if (identity.SourceId != sourceId || identity.SourceSpaceId != sourceSpaceId)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Registers an existing destination document. Name and space are taken only when the model
        /// implements INamed or IHaveSpace, and are null otherwise. A null or empty key returns
        /// null and adds nothing, with a warning for every type except License.
        /// </summary>
        public Identity AddDestinationDocument<T>(IImporter<T> importer, T model) where T : IId
        {
            var named = model as INamed;
            var name = named?.Name;
            var hasSpace = model as IHaveSpace;
            var spaceId = hasSpace?.SpaceId;
            var key = importer.GetKeyForDestination(transaction, model);

            if (string.IsNullOrEmpty(key))
            {
                if (typeof(T) != typeof(License))
                    log.WarnFormat("  Did not add '{0}' (a {1}) to identity map because it has no key", model.Id, typeof(T).Name);
                return null;
            }

            var id = Identity.FromDestination(spaceId, key, transaction, this, model.Id, typeof(T), name);
            AddIdentity(id);
            return id;
        }

        public void Remap(string spaceId, ReferenceCollection ids)
        {
            Remap(spaceId, ids, false);
        }

        public int RemapOptional(string spaceId, ReferenceCollection ids)
        {
            return Remap(spaceId, ids, true);
        }

        /// <summary>
        /// Maps each id and rebuilds the collection from the results. Unmapped ids, possible only
        /// when optional, are dropped and counted, and duplicate destination ids collapse through
        /// the HashSet. For example, optional {A, B, C} with B unmapped becomes {dest(A), dest(C)}
        /// and returns 1. A non-optional miss throws before ReplaceAll, leaving the collection
        /// untouched.
        /// </summary>
        private int Remap(string spaceId, ReferenceCollection ids, bool optional)
        {
            var numRemoved = 0;
            var mapped = new HashSet<string>();
            foreach (var id in ids)
            {
                var n = Remap(spaceId, id, optional);
                if (n != null)
                    mapped.Add(n);
                else
                    numRemoved++;
            }
            ids.ReplaceAll(mapped);

            return numRemoved;
        }

        public string Remap(string spaceId, string id)
        {
            return Remap(spaceId, id, false);
        }

        public string RemapOptional(string spaceId, string id)
        {
            return Remap(spaceId, id, true);
        }

        /// <summary>
        /// Returns the id unchanged when it has no mapping or no destination.
        /// </summary>
        public string RemapOrCurrent(string spaceId, string id)
        {
            return RemapOptional(spaceId, id) ?? id;
        }

        /// <summary>
        /// A null id always gives null, even when not optional. The upper-cased id is first sought
        /// in the given space, then under a null space. A missing identity and an identity without
        /// a destination id each throw their own exception unless optional, in which case they
        /// return null.
        /// </summary>
        private string Remap(string spaceId, string id, bool optional)
        {
            if (id == null)
            {
                return null;
            }

            var match = SourceIdRemap[new IdentityKey(spaceId, id.ToUpperInvariant())].FirstOrDefault();
            if (match == null)
            {
                match = SourceIdRemap[new IdentityKey(null, id.ToUpperInvariant())].FirstOrDefault();
            }

            if (match == null)
            {
                if (optional)
                    return null;
                throw new MissingDependencyException(id);
            }

            if (match.DestinationId == null)
            {
                if (optional)
                    return null;
                throw new MissingDestinationException(match);
            }

            return match.DestinationId;
        }

        /// <summary>
        /// Registers an identity built by Identity.ForAttachment that links an attachment's source
        /// id to its destination id.
        /// </summary>
        public void MapAttachment(string spaceId, string sourceId, Type type, string destinationId)
        {
            var identity = Identity.ForAttachment(type, sourceId, destinationId);
            AddIdentity(identity);
        }

        /// <summary>
        /// True only when some identity both has this destination id and has been claimed by a
        /// source, that is, has a non-empty SourceId. This is a linear scan over all identities.
        /// </summary>
        public bool ExistsInSource(string destinationId)
        {
            return (!string.IsNullOrEmpty(destinationId))
                   && (Identities.Any(i => (string.Equals(i.DestinationId, destinationId) && !string.IsNullOrEmpty(i.SourceId))));
        }

        /// <summary>
        /// Appends to the key's list, creating the list on first use; the same key may hold many
        /// identities.
        /// </summary>
        private void AddIdentity(Identity identity)
        {
            if (!identities.ContainsKey(identity.Key))
            {
                identities[identity.Key] = new List<Identity>();
            }

            identities[identity.Key].Add(identity);

            // Invalidate the map since we have added a value
            sourceIdLookup = null;
            sourceIdRemap = null;
        }

        /// <summary>
        /// Groups all identities by their key's space id plus their source id, so callers query
        /// with the space the document was imported into.
        /// </summary>
        private ILookup<IdentityKey, Identity> SourceIdLookup
        {
            get
            {
                if (sourceIdLookup == null)
                {
                    sourceIdLookup = Identities.ToLookup(i => new IdentityKey(i.Key.SpaceId, i.SourceId));
                }

                return sourceIdLookup;
            }
        }

        /// <summary>
        /// Built the same way as SourceIdLookup but cached separately; Remap reads it.
        /// </summary>
        private ILookup<IdentityKey, Identity> SourceIdRemap
        {
            get
            {
                if (sourceIdRemap == null)
                {
                    sourceIdRemap = Identities.ToLookup(i => new IdentityKey(i.Key.SpaceId, i.SourceId));
                }

                return sourceIdRemap;
            }
        }
    }
}
