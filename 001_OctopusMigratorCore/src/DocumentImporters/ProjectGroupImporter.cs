/*
 * Imports project groups by the base conventions alone, validated through a FluentValidation
 * validator.
 */
using FluentValidation;
using Octopus.Core.Model.Projects;
using Octopus.Core.Validation;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class ProjectGroupImporter : ConventionBasedImporter<ProjectGroup>
    {
        public ProjectGroupImporter(IValidator<ProjectGroup> validator) : base(validator)
        {
        }
    }
}
