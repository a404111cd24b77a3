using Octopus.Core.Model.Environments;
using Octopus.Core.Validation;

namespace Octopus.Migrator.Core.DocumentImporters
{
    /// <summary>
    /// Environments are matched by name and reference nothing but their space, so the base
    /// conventions are enough.
    /// </summary>
    public class DeploymentEnvironmentImporter : ConventionBasedImporter<DeploymentEnvironment>
    {
        public DeploymentEnvironmentImporter(IDocumentValidator<DeploymentEnvironment> validator) : base(validator)
        {
        }
    }
}
