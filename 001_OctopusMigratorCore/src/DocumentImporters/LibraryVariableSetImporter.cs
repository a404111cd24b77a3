/*
 * Imports library variable set documents by the base conventions, then replaces the set's variable
 * set id with the destination id that the identity map records for it under the source space.
 */
using Nevermore;
using Octopus.Core.Model.Variables;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class LibraryVariableSetImporter : ConventionBasedImporter<LibraryVariableSet>
    {

        public LibraryVariableSetImporter(IDocumentValidator<LibraryVariableSet> validator) : base(validator)
        {

        }

        protected override LibraryVariableSet Convert(ImportedDocument source, ImportContext context, string destinationId, LibraryVariableSet existing)
        {
            var doc = base.Convert(source, context, destinationId, existing);
            // The source space id is passed so the lookup uses the key the id had in its exported
            // space.
            doc.VariableSetId = context.IdentityMap.Remap(source.SourceSpaceId, doc.VariableSetId);
            return doc;
        }
    }
}
