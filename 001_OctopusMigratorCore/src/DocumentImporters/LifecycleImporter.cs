/*
 * Imports lifecycles by the base conventions, then rewrites each phase's automatic and optional
 * deployment target ids into destination ids.
 */
using Nevermore;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class LifecycleImporter : ConventionBasedImporter<Lifecycle>
    {
        public LifecycleImporter(IDocumentValidator<Lifecycle> validator) : base(validator)
        {

        }

        protected override Lifecycle Convert(ImportedDocument source, ImportContext context, string destinationId, Lifecycle existing)
        {
            var doc = base.Convert(source, context, destinationId, existing);

            // The collection overload of Remap is called without using any result, so it acts on
            // the phase's own lists. A lifecycle with no phases is left as converted.
            foreach (var phase in doc.Phases)
            {
                context.IdentityMap.Remap(source.SourceSpaceId, phase.AutomaticDeploymentTargets);
                context.IdentityMap.Remap(source.SourceSpaceId, phase.OptionalDeploymentTargets);
            }

            return doc;
        }
    }
}
