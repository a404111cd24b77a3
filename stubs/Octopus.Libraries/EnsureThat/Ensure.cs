// Replacement for the EnsureThat library (not served): the one method the plug-in calls.
using System;

namespace EnsureThat
{
    public static class Ensure
    {
        public static bool That(bool condition, string paramName)
        {
            if (!condition)
            {
                throw new ArgumentException("The condition on " + paramName + " does not hold", paramName);
            }
            return condition;
        }
    }
}
