/*
 * Provides the shared import pipeline that each document importer derives from. Source documents
 * are keyed by space plus either a well-known special ID or their upper-cased name, and
 * destination documents by the matching ID or upper-cased name. Import looks up the identity and
 * skips the document on a key collision or unmet dependencies. It then loads any destination
 * document under the mapped ID and either inserts a converted copy or updates the stored one.
 * Subclasses adjust this through the virtual key, Convert, lookup and validation methods. Convert
 * always runs before validation, and all outcomes are counted in context.Result.
 */
namespace Octopus.Migrator.Core.DocumentImporters
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using FluentValidation;
    using FluentValidation.Results;
    using Nevermore;
    using Nevermore.Contracts;
    using Newtonsoft.Json.Linq;
    using Octopus.Core.Model;
    using Octopus.Core.Model.Dashboards;
    using Octopus.Core.Model.Events;
    using Octopus.Core.Model.Projects;
    using Octopus.Core.Model.ServerTasks;
    using Octopus.Core.Model.Spaces;
    using Octopus.Core.Validation;
    using Octopus.Migrator.Core.ImportProcess;
    using Octopus.Shared;
    using Octopus.Shared.Diagnostics;
    using Octopus.Shared.Util;

    public abstract class ConventionBasedImporter<T> :
        IImporter<T>
        where T : class, IId
    {
        /// <summary>
        /// These types have missing dependencies that RemapOrLogWarning counts as routine cleanup
        /// with an explanation, not as errors.
        /// </summary>
        static readonly Type[] HistoricalTypes = new []
        {
            typeof(Artifact), 
            typeof(Event), 
            typeof(ServerTask), 
            typeof(Release), 
            typeof(Deployment),
        };
        
        readonly HashSet<string> specialIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly IValidator<T> validator;
        /// <summary>
        /// This is the space argument passed to identity-map calls for system-level data, as
        /// CommunityActionTemplateImporter does. It is not assigned in this class.
        /// </summary>
        public string SystemLevel;
        protected readonly ILogWithContext Log = Shared.Diagnostics.Log.Octopus();

        protected ConventionBasedImporter(IValidator<T> validator)
        {
            this.validator = validator;
        }

        protected void SpecialIds(params string[] ids)
        {
            specialIds.AddRange(ids);
        }

        public Type Type => typeof(T);

        /// <summary>
        /// When true, UpdateExistingDocument converts and writes even if the context asks to skip
        /// existing documents.
        /// </summary>
        protected bool ForceOverwrite { get; set; }

        public virtual KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            var spaceId = source.SourceSpaceId;
            // Well-known special IDs are keyed by the ID itself, so they are matched whatever
            // their name.
            if (Identity.WellKnownSpecialIds.Contains(source.SourceId))
            {
                return new KeyAndOwner
                {
                    Key = new IdentityKey(spaceId, source.SourceId),
                    OwnerId = null,
                };
            }

            // A controlled failure, so the document is reported and the others are still imported.
            if (string.IsNullOrEmpty(source.Name))
                throw new ControlledFailureException($"Source.Name cannot be empty for {source.DocumentType} {source.SourceId}");

            // Example: a document named "Production" in space Spaces-1 gets the key (Spaces-1,
            // "PRODUCTION"), so names that differ only in case give the same key.
            return new KeyAndOwner
            {
                Key = new IdentityKey(spaceId, source.Name.ToUpperInvariant()),
                OwnerId = null
            };
        }

        public virtual string GetKeyForDestination(IRelationalTransaction transaction, T destination)
        {
            // This mirrors GetKeyForSource: special IDs by ID, named documents by upper-cased
            // name, so a destination "production" and a source "Production" give the same key
            // string.
            if (Identity.WellKnownSpecialIds.Contains(destination.Id))
            {
                return destination.Id;
            }

            var namedDestination = destination as IDocument;
            if (namedDestination != null)
            {
                return GetKeyForNamedDestination(namedDestination);
            }

            // Types that neither carry a special ID nor implement IDocument need their own
            // override.
            throw new NotImplementedException("Must override GetKeyForDestination for type " + typeof(T).Name);
        }

        public virtual IEnumerable<Identity> GetSubDocumentDestinationIdentities(Identity parentIdentity, ImportedDocument parentSourceDocument)
        {
            // By default this yields an empty sequence; overrides can supply identities for
            // documents nested in the parent.
            yield break;
        }

        static string GetKeyForNamedDestination(IDocument destination)
        {
            // This throws ArgumentException, whereas an empty source name raises
            // ControlledFailureException.
            if (string.IsNullOrEmpty(destination.Name))
                throw new ArgumentException("Destination.Name cannot be empty for " + typeof(T).Name + " " + destination.Id);

            return destination.Name.ToUpperInvariant();
        }

        public void Import(ImportedDocument source, ImportContext context)
        {
            // Documents whose type is neither T nor derived from it return at once and are not
            // counted.
            if (!typeof(T).IsAssignableFrom(source.DocumentType)) return;

            Identity identity;
            try
            {
                identity = context.IdentityMap.Lookup(source);
            }
            catch (ControlledFailureException e)
            {
                // Any ControlledFailureException from Lookup is logged at info level and counted
                // under SkippedKeyCollision, and the document is dropped. Other exceptions
                // propagate.
                Log.Info(e);
                context.Result.Increment(ReplaceStatus.SkippedKeyCollision, source.DocumentType.Name);
                return;
            }

            // A snapshot is recognised by "-snapshot-" in its source ID. A snapshot with unmet
            // dependencies is only logged verbosely and not counted, while other documents are
            // counted as MissingDependencies.
            var isSnapshot = source.SourceId.Contains("-snapshot-"); // this property should be on the doc if this continues to get messier

            if (!identity.DependenciesSatisfied)
            {
                if (isSnapshot)
                {
                    Log.VerboseFormat("  Skipping {0} snapshot ({1}) because its dependencies were not satisfied", source.DocumentType.Name, source.SourceId);
                }
                else
                {
                    Log.InfoFormat("  Skipping {0} \"{1}\" ({2}) because its dependencies were not satisfied", source.DocumentType.Name, source.Name, source.SourceId);
                    context.Result.Increment(ReplaceStatus.MissingDependencies, source.DocumentType.Name);
                }
                return;
            }

            // The destination is loaded by the identity's mapped ID. No document means an insert;
            // otherwise an update follows context.ExistingDocumentAction.
            var existing = GetExistingDestinationDocument(source, context, identity);
            var result = existing == null ?
                InsertNewDocument(source, context, identity) :
                UpdateExistingDocument(source, context, context.ExistingDocumentAction, identity, existing);

            // A null result comes either from a Convert that returns null or from a refused
            // overwrite. Only the refused overwrite was counted, so this is just a verbose note.
            if (result == null)
            {
                Log.VerboseFormat("  Could not import {0} \"{1}\" ({2})", source.DocumentType.Name, source.Name, source.SourceId);
            }
        }

        T InsertNewDocument(ImportedDocument source, ImportContext context, Identity identity)
        {
            // Convert receives null as existing, so overrides can tell an insert from an update.
            var converted = Convert(source, context, identity.DestinationId, null);
            if (converted != null)
            {
                // Validation precedes the insert. An invalid document throws
                // ControlledFailureException, and nothing is written or counted as created.
                ValidateDestinationDocument(converted, source, context);

                try
                {
                    context.Transaction.Insert(converted, identity.DestinationId);
                    context.Result.Increment(ReplaceStatus.Created, source.DocumentType.Name);
                }
                catch (UniqueConstraintViolationException)
                {
                    // On a unique-constraint clash, both documents are logged as JSON and the
                    // exception is rethrown, so this document's import fails instead of being
                    // skipped.
                    Log.Error("Source was : " + JObject.FromObject(source, DeepObjectComparer.Serializer.Value));
                    Log.Error("Destination was " + JObject.FromObject(converted, DeepObjectComparer.Serializer.Value));
                    throw;
                }

                Log.VerboseFormat("  Created {0} \"{1}\" ({2} -> {3})", source.DocumentType.Name, source.Name, source.SourceId, converted.Id);
            }
            return converted;
        }

        T UpdateExistingDocument(ImportedDocument source, ImportContext context, ExistingDocumentAction action, Identity identity, T existing)
        {
            // An overwrite is refused only when the context says Skip and ForceOverwrite is off.
            // The refused document is counted as SkippedNoOverwrite and null is returned.
            if (action == ExistingDocumentAction.Skip && ForceOverwrite == false)
            {
                Log.VerboseFormat("  Skipping {0} \"{1}\" ({2}) because no overwrites selected", source.DocumentType.Name, source.Name, source.SourceId);
                context.Result.Increment(ReplaceStatus.SkippedNoOverwrite, source.DocumentType.Name);
                return null;
            }

            // Taken before conversion, as an importer may update the existing document in place.
            var existingJObject = JObject.FromObject(existing, DeepObjectComparer.Serializer.Value);
            var converted = Convert(source, context, identity.DestinationId, existing);
            if (converted != null)
            {
                var convertedJObject = JObject.FromObject(converted, DeepObjectComparer.Serializer.Value);
                string differences;
                // Both sides are serialized with the same serializer before comparison. An
                // equivalent document is counted as Unchanged, skips validation and the write, and
                // is still returned so Import does not log a failure.
                if (DeepObjectComparer.ObjectsAreEquivalent(existingJObject, convertedJObject, out differences))
                {
                    Log.VerboseFormat("  Skipping {0} \"{1}\" ({2} -> {3}) unchanged", source.DocumentType.Name, source.Name, source.SourceId, converted.Id);
                    context.Result.Increment(ReplaceStatus.Unchanged, source.DocumentType.Name);
                    return converted;
                }

                // Only changed documents reach validation.
                ValidateDestinationDocument(converted, source, context);

                context.Transaction.Update(converted);

                context.Result.Increment(ReplaceStatus.Updated, source.DocumentType.Name);
                Log.InfoFormat("  Overwrote {0} \"{1}\" ({2} -> {3})", source.DocumentType.Name, source.Name, source.SourceId, converted.Id);
                // The old and new JSON are trimmed to 256 characters at trace level, while the
                // differences get up to 1024 characters at info level.
                Log.TraceFormat("OLD: {0}", existingJObject.ToString().LimitWithEllipses(256));
                Log.TraceFormat("NEW: {0}", convertedJObject.ToString().LimitWithEllipses(256));
                Log.InfoFormat("CHANGES: {0}", differences.LimitWithEllipses(1024));
                Log.Trace("");
            }
            return converted;
        }

        protected virtual T GetExistingDestinationDocument(ImportedDocument source, ImportContext context, Identity identity)
        {
            // This loads by destination ID within the import transaction; overrides can locate the
            // stored document another way.
            return context.Transaction.Load<T>(identity.DestinationId);
        }

        public virtual bool Filter(ImportedDocument source, ImportContext context)
        {
            return true;
        }

        protected virtual T Convert(ImportedDocument source, ImportContext context, string destinationId, T existing)
        {
            // The source is read as T and given the destination ID before any space handling.
            var result = source.As<T>().WithId(destinationId);

            var spaceAware = result as IHaveSpace;
            if (spaceAware != null)
            {
                // An empty SpaceId on a type without CanBeInSystemPartitionAttribute goes to the
                // default space. Any other value is remapped with a null space scope, including an
                // empty one on a type that has the attribute. The original value is kept when the
                // identity map returns null.
                if (String.IsNullOrEmpty(spaceAware.SpaceId) && !CanBeInSystemPartitionAttribute.IsDefinedFor<T>())
                {
                    // If the space ID has not been set in the import data, blindly assume it belongs in the default space
                    var defaultSpace = context.Transaction.Query<Space>().Where(space => space.IsDefault == true).First();
                    spaceAware.SpaceId = defaultSpace.Id;
                }
                else
                {
                    spaceAware.SpaceId = context.IdentityMap.RemapOptional(null, spaceAware.SpaceId) ?? spaceAware.SpaceId;
                }
            }

            return result;
        }

        protected virtual void ValidateDestinationDocument(T destination, ImportedDocument source, ImportContext context)
        {
            // Context-aware validators are given the import transaction so their rules can use it.
            var contextValidator = validator as IValidatorContext;
            if (contextValidator != null)
                contextValidator.RelationalTransaction = context.Transaction;

            var validationResult = validator.Validate(destination);
            if (!validationResult.IsValid)
            {
                foreach (var validationError in validationResult.Errors)
                {
                    // Every error is recorded with the source ID as a prefix, as in "Channels-7:
                    // ...", but only the first message goes into the thrown
                    // ControlledFailureException.
                    context.Result.AddError(source.SourceId + ": " + validationError.ErrorMessage);
                }

                throw new ControlledFailureException(validationResult.Errors.First().ErrorMessage);
            }
        }

        protected string RemapOrLogWarning(ImportContext context, string destinationId, string sourceId, string spaceId)
        {
            // This remaps destinationId in the given space. On failure it classifies the problem
            // and returns null, so callers must handle null.
            try
            {
                return context.IdentityMap.Remap(spaceId, destinationId);
            }
            catch (MissingDependencyException)
            {
                // Any source ID containing "snapshot" is counted under its own "<Type> snapshot"
                // label, such as "Release snapshot", before the historical-type check.
                if (sourceId.Contains("snapshot"))
                {
                    context.Result.Increment(ReplaceStatus.MissingDependencies, typeof(T).Name + " snapshot");
                }
                else if (HistoricalTypes.Contains(typeof(T)))
                {
                    var simpleName = typeof(T).Name;
                    context.Result.Increment(ReplaceStatus.MissingDependencies, simpleName);
                    context.Result.AddExplanation("Missing dependencies for " + simpleName + "s may happen when an object has been deleted that the " + simpleName + " depended on. This is usually not a problem at all, it's just cleanup that happens during import.");
                }
                else
                {
                    // Any other type is counted as an Error under "Missing dependencies", with an
                    // explanation pointing at the backup.
                    var simpleName = typeof(T).Name;
                    context.Result.Increment(ReplaceStatus.Error, "Missing dependencies", simpleName); // we want this to stand out in the report
                    context.Result.AddExplanation("Missing dependencies for " + simpleName + "s may indicate a problem with your backup. Please check each of the documents in error to make sure no critical data is missing.");
                }
                return null;
            }
            catch (MissingDestinationException e)
            {
                // A missing destination is counted as an Error, logged with the dependency's type,
                // name and source ID, and explained in the report.
                context.Result.Increment(ReplaceStatus.Error, "Missing destination (internal error)");
                Log.WarnFormat("The {0} '{1}' ({2}) does not exist in the destination database, importing `{3}` was skipped.", e.Identity.DocumentType.Name, e.Identity.Name, e.Identity.SourceId, sourceId);
                context.Result.AddError("Missing a destination document (this is an internal error)");
                context.Result.AddExplanation("'Missing a destination document' is a more serious error, please contact support.");
                return null;
            }
        }
    }
}
