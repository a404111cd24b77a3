/*
 * A controlled failure that carries the Identity with no destination and puts its string form in
 * the message.
 */
using Octopus.Shared;

namespace Octopus.Migrator.Core.ImportProcess
{
    public class MissingDestinationException : ControlledFailureException
    {
        public MissingDestinationException(Identity identity) : base("Missing destination on " + identity)
        {
            Identity = identity;
        }

        public Identity Identity { get; set; }
    }
}
