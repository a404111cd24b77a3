// Stand-in for Octopus.CoreUtilities.Extensions: the extension methods the parts call.
using System;

namespace Octopus.CoreUtilities.Extensions
{
    public static class ObjectExtensions
    {
        public static TOut Map<TIn, TOut>(this TIn self, Func<TIn, TOut> func)
        {
            return func(self);
        }

        public static T Tee<T>(this T self, Action<T> action)
        {
            action(self);
            return self;
        }
    }
}
