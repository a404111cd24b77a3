/*
 * Turns imported variable-set documents into destination variable sets. GetKeyForSource finds the
 * owner from the JSON or the source id and builds a to-be-matched key. Convert runs the base
 * conversion, remaps the owner through the shared identity map, and hands the result to
 * ConvertVariables. That method rewrites each variable with a trimmed name, remapped document
 * references and remapped scopes. It drops variables whose scope was emptied, then appends
 * variables found only in an existing destination set so they are kept. Frozen sets skip
 * validation.
 */
using System;
using System.Linq;
using Nevermore;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Core.Validation;
using Octopus.Diagnostics;
using Octopus.Migrator.Core.ImportProcess;
using Octopus.Shared;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class VariableSetImporter : ConventionBasedImporter<VariableSet>
    {
        public VariableSetImporter(IDocumentValidator<VariableSet> validator) : base(validator)
        {
        }

        public override bool Filter(ImportedDocument source, ImportContext context)
        {
            // Case-insensitive search: a "deployment" match found after the first character gives
            // IndexOf > 0 and excludes the document. No match (-1) or a match at position 0 keeps
            // it.
            if (source.SourceId.IndexOf("deployment", StringComparison.InvariantCultureIgnoreCase) > 0) return false;
            return true;
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            // An explicit "OwnerId" in the JSON wins; only when it is absent is the owner derived
            // from the variable set's own source id.
            var ownerId = source.Json.Value<string>("OwnerId") ?? IdManipulation.OwnerFromVariableSetId(source.SourceId);
            // The key is the source id with the identity map's to-be-matched prefix, scoped to the
            // source space.
            var key = IdentityMap.ToBeMatchedPrefix + source.SourceId;
            return new KeyAndOwner {Key = new IdentityKey(source.SourceSpaceId, key), OwnerId = ownerId};
        }

        public override string GetKeyForDestination(IRelationalTransaction transaction, VariableSet destination) => destination.Id;

        protected override VariableSet Convert(ImportedDocument source, ImportContext context, string destinationId, VariableSet existing)
        {
            var sourceSpaceId = source.SourceSpaceId;
            var destination = base.Convert(source, context, destinationId, existing);
            // A null owner here means neither the document nor the base conversion supplied one,
            // so the import stops rather than remapping null.
            if (destination.OwnerId == null)
            {
                throw new ControlledFailureException("Missing SOURCE owner for " + source.SourceId);
            }

            // A null after remapping means the owner has no destination identity yet, which is
            // reported separately from a missing source owner.
            destination.OwnerId = context.IdentityMap.Remap(sourceSpaceId, destination.OwnerId);
            if (destination.OwnerId == null)
            {
                throw new ControlledFailureException("Missing DESTINATION owner for " + source.SourceId);
            }

            ConvertVariables(context.IdentityMap, sourceSpaceId, existing, destination);
            return destination;
        }

        internal protected void ConvertVariables(IIdentityMap map, string sourceSpaceId, VariableSet existing, VariableSet destination)
        {
            // Iterates a copy because the loop replaces and removes entries in the live Variables
            // collection.
            foreach (var variable in destination.Variables.ToArray())
            {
                var builder = variable.Builder().SetName(variable.Name.Trim());
                if (variable.Type.ReferencesOtherDocuments())
                {
                    // Only variable types that reference other documents have their value treated
                    // as an id. Worker-pool values in a frozen set use RemapOptional, which yields
                    // null for an unmapped id instead of the strict Remap used elsewhere.
                    var value = variable.Type == VariableType.WorkerPool && destination.IsFrozen? map.RemapOptional(sourceSpaceId, variable.Value) : map.Remap(sourceSpaceId, variable.Value);
                    builder.SetValue(value);
                }

                RemapVariableScopes(sourceSpaceId, builder, map);
                var newVariable = builder.Build();
                destination.Variables.Replace(variable, newVariable);

                // Compares the scope before and after remapping. For example, if a variable was
                // scoped to two environments and neither is mapped, its scope ends up empty, so it
                // is removed rather than kept unscoped.
                if (variable.Scope.Any() && !newVariable.Scope.Any())
                {
                    Log.Warn(
                        $"Variable '{newVariable.Name}' dropped, as it was previously scoped to '{variable.Scope}', but these scopes are not available");
                    destination.Variables.Remove(newVariable);
                }
            }

            if (existing != null)
            {
                // Anything in the existing VariableSet should not be clobbered
                // by the incoming variables. An example of this might go some way
                // to explain this:
                // The variableset is used for Project Variables. Deployment processes
                // can have variables embedded directly into them (so that you can create
                // a process by variable value substitution). When importing such projects,
                // the original source is unavailable. If the variables are cobbered, there would
                // be a chance that the process would get corrupted.
                var onlyVariables = existing.Variables.Where(existingVariable =>
                {
                    // Keeps an existing variable only if no incoming variable matches it. The
                    // result is appended after the loop, so it never goes through remapping.
                    return destination.Variables.All(destinationVariable => !Matches(destinationVariable, existingVariable));
                });
                destination.Variables.AddRange(onlyVariables);
            }
        }

        protected override void ValidateDestinationDocument(VariableSet destination, ImportedDocument source, ImportContext context)
        {
            // Frozen sets are imported as they are; only unfrozen sets reach the base validation.
            if (destination.IsFrozen)
            {
                Log.VerboseFormat("Skipping validation of frozen variable set {0} during import.", destination.Id);
                return;
            }

            base.ValidateDestinationDocument(destination, source, context);
        }

        /// <summary>
        /// Two variables match on equal Id, or on equal name, value and scope together. For
        /// example, an existing variable with a different Id but the same name, value and scope
        /// counts as already present and is not re-added.
        /// </summary>
        private static bool Matches(VariableDeclaration destinationVariable, VariableDeclaration existingVariable)
        {
            return destinationVariable.Id == existingVariable.Id ||
                   (destinationVariable.Name == existingVariable.Name && 
                   destinationVariable.Value == existingVariable.Value && 
                   destinationVariable.Scope.Equals(existingVariable.Scope));
        }

        private static void RemapVariableScopes(string spaceId, VariableDeclarationBuilder builder, IIdentityMap map)
        {
            // A builder without scope has nothing to remap.
            if (builder.Scope == null)
                return;
            // Iterates a copy because each handled key is reassigned in builder.Scope during the
            // loop; scope fields not listed below are left unchanged.
            foreach (var variableScopeParameter in builder.Scope.ToArray())
            {
                var fieldName = variableScopeParameter.Key;
                switch (fieldName)
                {
                    case ScopeField.Environment:
                    case ScopeField.Machine:
                    case ScopeField.Channel:
                    case ScopeField.Project:
                    case ScopeField.ProcessOwner:
                    case ScopeField.Role:
                    {
                        //these ids can be null, or we might ignore them
                        var remappedIds = variableScopeParameter.Value.ToReferenceCollection();
                        // RemapOptional edits the collection in place, dropping unmapped ids. That
                        // is why the same collection is written back as the new scope value.
                        map.RemapOptional(spaceId, remappedIds);
                        builder.Scope[variableScopeParameter.Key] = new ScopeValue(remappedIds);
                    }
                        break;
                }
            }
        }
    }
}
