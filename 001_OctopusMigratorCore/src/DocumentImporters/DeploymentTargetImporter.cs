/*
 * Converts imported deployment target documents into destination machines. After the base
 * conversion, the machine policy id is remapped, and the endpoint is rebuilt from the source's
 * CommunicationStyle, Uri, Thumbprint and Squid fields when CommunicationStyle is present. An
 * empty policy is then backfilled, and the endpoint's default worker pool is remapped. Environment
 * and tenant scoping are remapped, and on update they keep any ids of the existing machine that
 * the source does not know. The endpoint is rebuilt before the worker pool remap, so the remap
 * acts on the final endpoint.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Persistence.Machines;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Machines;
using Octopus.Core.Resources.Schema;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class DeploymentTargetImporter : ConventionBasedImporter<DeploymentTarget>
    {
        public DeploymentTargetImporter(IDocumentValidator<DeploymentTarget> validator) : base(validator)
        {
        }

        protected override DeploymentTarget Convert(ImportedDocument source, ImportContext context, string destinationId, DeploymentTarget existing)
        {
            var sourceSpaceId = source.SourceSpaceId;
            var machine = base.Convert(source, context, destinationId, existing);
            // The policy is remapped before SetMissingMachinePolicyToDefault runs, so the fixed
            // default id is never passed through the identity map.
            machine.MachinePolicyId = context.IdentityMap.Remap(sourceSpaceId, machine.MachinePolicyId);

            RemapCommunicationStyle(source, machine);
            SetMissingMachinePolicyToDefault(machine);
            RemapDefaultWorkerPool(context, source.SourceSpaceId, machine);
            RemapEnvironmentMappings(context, sourceSpaceId, machine, existing);
            RemapTenantMappings(context, sourceSpaceId, machine, existing);

            return machine;
        }

        /// <summary>
        /// Tenant ids and tags are remapped in place. On update, existing tenant ids for which
        /// ExistsInSource is false are appended: with existing [T-1, T-9] and only T-1 known to the
        /// source, T-9 is added after the remapped list. Existing tenant tags are not carried over.
        /// </summary>
        private static void RemapTenantMappings(ImportContext context, string sourceSpaceId, DeploymentTarget destination, DeploymentTarget existing)
        {
            context.IdentityMap.RemapOptional(sourceSpaceId, destination.TenantIds);
            context.IdentityMap.RemapOptional(sourceSpaceId, destination.TenantTags);

            // When updating a machine, if the original machine was scoped to any tenants that were not specified,
            // keep the original tenant mapping.
            if (existing != null)
            {
                var missingTenantIds = existing.TenantIds.Where(tenantId => !context.IdentityMap.ExistsInSource(tenantId));
                destination.TenantIds.AddRange(missingTenantIds);
            }
        }

        /// <summary>
        /// Works like the tenant mapping. On update, existing environment ids unknown to the source
        /// are appended after the remapped source environments.
        /// </summary>
        private static void RemapEnvironmentMappings(ImportContext context, string sourceSpaceId, DeploymentTarget destination, DeploymentTarget existing)
        {
            context.IdentityMap.RemapOptional(sourceSpaceId, destination.EnvironmentIds);

            // When updating a machine, if the original machine was scoped to any environments that were not specified,
            // keep the original environment mapping.
            if (existing != null)
            {
                var missingEnvironments = existing.EnvironmentIds.Where(environmentId => !context.IdentityMap.ExistsInSource(environmentId));
                destination.EnvironmentIds.AddRange(missingEnvironments);
            }
        }

        /// <summary>
        /// Null or empty policy ids get the fixed id "MachinePolicies-1". Any other value, even one
        /// that did not remap, is left as is.
        /// </summary>
        private static void SetMissingMachinePolicyToDefault(DeploymentTarget destination)
        {
            // Backfill for imported tentacles with no specified policy.

            if (string.IsNullOrEmpty(destination.MachinePolicyId))
            {
                destination.MachinePolicyId = @"MachinePolicies-1";
            }
        }

        /// <summary>
        /// Runs only when the JSON has a CommunicationStyle field; otherwise the base-converted
        /// endpoint stays. Enum.Parse is case-sensitive and throws for names not in
        /// CommunicationStyle. TentaclePassive gives a listening endpoint built from Uri and
        /// Thumbprint, and every other style gives a polling endpoint.
        /// </summary>
        private static void RemapCommunicationStyle(ImportedDocument source, DeploymentTarget destination)
        {

            var communicationStyle = source.Json.Value<string>("CommunicationStyle");
            if (communicationStyle != null)
            {
                var uri = source.Json.Value<string>("Uri");
                var thumbprint = source.Json.Value<string>("Thumbprint");
                var squid = source.Json.Value<string>("Squid");
                
                // Migrate the Tentacle communication style
                var isListeningTentacle = (CommunicationStyle)Enum.Parse(typeof(CommunicationStyle), communicationStyle) == CommunicationStyle.TentaclePassive;
                if (isListeningTentacle)
                {
                    destination.Endpoint = new ListeningTentacleEndpoint(uri, thumbprint);
                }
                else
                {
                    var squidOrRandomKey = (squid ?? RandomStringGenerator.Generate(20)).ToLowerInvariant();
                    // lowercase the polling tentacle squid
                    destination.Endpoint = new PollingTentacleEndpoint(new Uri(@"poll://" + squidOrRandomKey), thumbprint);
                }
            }
        }
        
        /// <summary>
        /// Only endpoints implementing IRunsOnAWorker carry a default worker pool; the id is
        /// assigned back from RemapOptional.
        /// </summary>
        private void RemapDefaultWorkerPool(ImportContext context, string sourceSpaceId, DeploymentTarget machine)
        {
            if (machine.Endpoint is IRunsOnAWorker runsOnAWorker)
            {
                runsOnAWorker.DefaultWorkerPoolId = context.IdentityMap.RemapOptional(sourceSpaceId, runsOnAWorker.DefaultWorkerPoolId);
            }
        }
    }
}
