/*
 * Imports action templates. After the base conversion it finds the destination space's project
 * feed and fills in package references against it. It then maps ids stored in the template's
 * properties, gives an id to any parameter that lacks one, and maps the community template and
 * logo attachment references. Each step changes the same template object, which is then returned.
 */
using System;
using System.Collections.Generic;
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.Projects;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Core.Validation;
using Octopus.Core.Variables;
using Octopus.Migrator.Core.ImportProcess;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class ActionTemplateImporter : ConventionBasedImporter<ActionTemplate>
    {
        public ActionTemplateImporter(IDocumentValidator<ActionTemplate> validator) : base(validator)
        {
        }

        protected override ActionTemplate Convert(ImportedDocument source, ImportContext context, string destinationId, ActionTemplate existing)
        {
            var actionTemplate = base.Convert(source, context, destinationId, existing);
            var spaceId = actionTemplate.SpaceId;
            
            // Matches a project-type feed in the template's space, or the built-in releases feed
            // in that space, or a built-in releases feed with no space. First takes one match, and
            // the as-cast gives null when that match is not an OctopusProjectFeed; the check below
            // then throws.
            var builtInFeed = context.Transaction.Query<Feed>()
                              .Where("(([FeedType]=@feedType OR [Id]='feeds-builtin-releases') AND [SpaceId]=@spaceId) OR ([Id]='feeds-builtin-releases' AND [SpaceId] IS NULL)")
                              .Parameter("feedType", FeedType.OctopusProject)
                              .Parameter("spaceId", spaceId)
                              .First() as OctopusProjectFeed;
            if (builtInFeed == null)
            {
                throw new InvalidOperationException($"Expected to find at least one feed of type {FeedType.OctopusProject}");
            }

            ConvertPackageReferences(builtInFeed, actionTemplate);

            ReplaceTemplateReferences(source.SourceSpaceId, actionTemplate, context);

            EnsureTemplateParameterIdsArePopulated(actionTemplate);

            actionTemplate.CommunityActionTemplateId = context.IdentityMap.RemapOptional(source.SourceSpaceId, actionTemplate.CommunityActionTemplateId);
            
            // A logo key that is already set is passed through Remap. Otherwise a key is built
            // from the lowercased source id, e.g. "ActionTemplates-1" gives
            // "attachments/actiontemplates-1/logo". RemapOptional then decides whether the key is
            // set, and the mime type is set only when it is.
            if (actionTemplate.LogoAttachmentKey != null)
            {
                actionTemplate.LogoAttachmentKey = context.IdentityMap.Remap(source.SourceSpaceId, actionTemplate.LogoAttachmentKey);
            }
            else
            {
                // A script module may or may not have a logo
                var potentialAttachmentKey = "attachments/" + source.SourceId.ToLowerInvariant() + "/logo";
                actionTemplate.LogoAttachmentKey = context.IdentityMap.RemapOptional(source.SourceSpaceId, potentialAttachmentKey);
                if (actionTemplate.LogoAttachmentKey != null)
                {
                    actionTemplate.LogoAttachmentMimeType = "image/jpeg";
                }
            }

            return actionTemplate;
        }

        /// <summary>
        /// Any parameter with a null or empty id gets a new random GUID string, so every parameter
        /// has an id after import; ids that are already set stay as they are.
        /// </summary>
        static void EnsureTemplateParameterIdsArePopulated(ActionTemplate actionTemplate)
        {
            foreach (var parameter in actionTemplate.Parameters)
            {
                if (string.IsNullOrEmpty(parameter.Id))
                {
                    parameter.Id = Guid.NewGuid().ToString();
                }
            }
        }

        /// <summary>
        /// Maps four property keys: package feed id, template id, Azure subscription id and
        /// manual-step responsible team ids. Each value may be a comma-separated list.
        /// </summary>
        static void ReplaceTemplateReferences(string spaceId, ActionTemplate action, ImportContext context)
        {
            ReplaceReference(spaceId, action.Properties, SpecialVariables.Action.Package.FeedId, context);
            ReplaceReference(spaceId, action.Properties, SpecialVariables.Action.Template.Id, context);
            ReplaceReference(spaceId, action.Properties, SpecialVariables.Action.Azure.SubscriptionId, context);
            ReplaceReference(spaceId, action.Properties, SpecialVariables.Action.Manual.ResponsibleTeamIds, context);
        }

        /// <summary>
        /// If the key is missing, nothing changes. A null value is treated as empty. The value is
        /// split on commas with empty entries dropped. Entries containing "#{" are kept as written,
        /// and the others pass through RemapOrCurrent. The parts are rejoined with commas and the
        /// sensitive flag is kept, so "Teams-1,,#{T}" becomes the mapped Teams-1 followed by
        /// ",#{T}".
        /// </summary>
        static void ReplaceReference(string spaceId, PropertiesDictionary properties, string key, ImportContext context)
        {
            PropertyValue property;
            if (!properties.TryGetValue(key, out property))
                return;

            var ids = (property.Value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var remapped = new List<string>();
            foreach (var id in ids)
            {
                remapped.Add(id.Contains("#{") ? id : context.IdentityMap.RemapOrCurrent(spaceId, id));
            }

            properties[key] = new PropertyValue(String.Join(",", remapped), property.IsSensitive);
        }

        /// <summary>
        /// Passes the project feed found in Convert to the shared package backward-compatibility
        /// polyfill, which updates the template's packages.
        /// </summary>
        static void ConvertPackageReferences(OctopusProjectFeed octopusProjectFeed, ActionTemplate actionTemplate)
        {
            DeploymentActionPackageBackwardsCompatibility.PolyfillPackages(octopusProjectFeed, actionTemplate);
        }
    }
}
