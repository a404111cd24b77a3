/*
 * Declares a class with no members, so it holds no state and defines no import logic.
 */
using Octopus.Core.Configuration;
using Octopus.Core.Model.Configuration;
using Octopus.Migrator.Core.ImportProcess;
using Octopus.Shared.Configuration;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class ArtifactStorageConfigurationImporter
    {
    }
}
