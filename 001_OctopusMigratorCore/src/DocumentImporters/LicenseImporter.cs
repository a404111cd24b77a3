/*
 * Imports the license as a single space-independent document that never replaces a license already
 * in the destination.
 */
using Nevermore;
using Octopus.Core.Model.Installation;
using Octopus.Core.Validation;
using Octopus.Migrator.Core.ImportProcess;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class LicenseImporter : ConventionBasedImporter<License>
    {
        public LicenseImporter(IDocumentValidator<License> validator) : base(validator)
        {
        }

        /// <summary>
        /// Every destination license gets License.CurrentId as its key, and GetKeyForSource builds
        /// the same value. Whatever id the exported license had, it is paired with the current
        /// destination license.
        /// </summary>
        public override string GetKeyForDestination(IRelationalTransaction transaction, License destination)
        {
            return License.CurrentId;
        }

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            return new KeyAndOwner
            {
                Key = new IdentityKey(source.SourceSpaceId, License.CurrentId),
                OwnerId = null // Licences are Space independant
            };
        }

        protected override License Convert(ImportedDocument source, ImportContext context, string destinationId, License existing)
        {
            // Conversion runs even when its result is thrown away, so the imported license text is
            // available for the warning below.
            var license = base.Convert(source, context, destinationId, existing);
            
            // An existing license is returned unchanged, and the imported one only appears in the
            // log.
            if (existing != null)
            {
                Log.WarnFormat("Did not overwrite existing license. Imported license was\r\n{0}", license.LicenseText);
                return existing;
            }

            return license;
        }
    }
}
