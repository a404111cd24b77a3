/*
 * Imports tenant variables, matched on tenant, environment and variable template instead of on id.
 * GetKeyForSource remaps the tenant and environment ids before building the key, so it can equal
 * the key GetKeyForDestination builds from a destination document's ids. Convert remaps the owner,
 * tenant and environment. It stops the import with a ControlledFailureException when a required id
 * is missing in the source or cannot be resolved for the destination.
 */
using System;
using Nevermore;
using Octopus.Core.Model.Variables;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;
using Octopus.Shared;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class TenantVariableImporter : ConventionBasedImporter<TenantVariable>
    {
        public TenantVariableImporter(IDocumentValidator<TenantVariable> validator)
            : base(validator)
        {
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            var sourceDocument = source.As<TenantVariable>();
            // Example: tenant Tenants-1 mapped to Tenants-7, environment Environments-2 mapped to
            // Environments-9, and template "T" give "tenantvariable-Tenants-7_Environments-9_T".
            var key = MakeKey(context.IdentityMap.Remap(sourceDocument.SpaceId, sourceDocument.TenantId),
                              context.IdentityMap.Remap(sourceDocument.SpaceId, sourceDocument.EnvironmentId),
                              sourceDocument.VariableTemplateId);
            return new KeyAndOwner()
            {
                Key = new IdentityKey(source.SourceSpaceId, key),
                OwnerId = null
            };
        }

        public override string GetKeyForDestination(IRelationalTransaction transaction, TenantVariable destination)
        {
            // A null environment adds nothing to the string, giving for example
            // "tenantvariable-Tenants-7__T".
            return MakeKey(destination.TenantId, destination.EnvironmentId, destination.VariableTemplateId);
        }

        string MakeKey(string tenantId, string environmentId, string variableTemplateId)
        {
            var key = "tenantvariable-" + tenantId + "_" + environmentId + "_" + variableTemplateId;
            return key;
        }

        protected override TenantVariable Convert(ImportedDocument source, ImportContext context, string destinationId, TenantVariable existing)
        {
            var destination = base.Convert(source, context, destinationId, existing);

            // Each required id is checked twice: before remapping, to report a source document
            // that lacks it, and after, to report one the identity map could not resolve.
            if (destination.OwnerId == null)
                throw new ControlledFailureException("Missing SOURCE owner for " + source.SourceId);

            destination.OwnerId = context.IdentityMap.Remap(source.SourceSpaceId, destination.OwnerId);
            if (destination.OwnerId == null)
                throw new ControlledFailureException("Missing DESTINATION owner for " + source.SourceId);

            if (destination.TenantId == null)
                throw new ControlledFailureException("Missing SOURCE tenant for " + source.SourceId);

            destination.TenantId = context.IdentityMap.Remap(source.SourceSpaceId, destination.TenantId);
            if (destination.TenantId == null)
                throw new ControlledFailureException("Missing DESTINATION tenant for " + source.SourceId);

            // The environment is optional; only an environment id that is present but fails to
            // resolve is an error.
            if (destination.EnvironmentId != null)
            {
                destination.EnvironmentId = context.IdentityMap.Remap(source.SourceSpaceId, destination.EnvironmentId);
                if (destination.EnvironmentId == null)
                    throw new ControlledFailureException("Missing DESTINATION environment for " + source.SourceId);
            }

            return destination;
        }
    }
}
