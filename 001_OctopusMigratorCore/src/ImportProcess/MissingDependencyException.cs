/*
 * A controlled failure raised for an absent dependency, which keeps the dependency's name and puts
 * it in the message.
 */
using Octopus.Shared;

namespace Octopus.Migrator.Core.ImportProcess
{
    public class MissingDependencyException : ControlledFailureException
    {
        public MissingDependencyException(string dependency) : base("Missing dependency " + dependency)
        {
            Dependency = dependency;
        }

        public string Dependency { get; set; }
    }
}
