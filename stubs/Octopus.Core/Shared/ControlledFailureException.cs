// Stand-in of the server core: the failure the server reports by its message alone.
using System;

namespace Octopus.Shared
{
    public class ControlledFailureException : Exception
    {
        public ControlledFailureException(string message) : base(message)
        {
        }
    }
}
