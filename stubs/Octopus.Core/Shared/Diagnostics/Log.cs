// Stand-in of the server core: the server's logs, which write to the console and to the home's Logs folder (ServerHome).
using Octopus.Diagnostics;

namespace Octopus.Shared.Diagnostics
{
    public interface ILogWithContext : ILog
    {
    }

    public static class Log
    {
        static readonly ILogWithContext ConsoleLogger = new ConsoleLogWithContext();

        public static ILogWithContext Octopus()
        {
            return ConsoleLogger;
        }

        public static ILogWithContext System()
        {
            return ConsoleLogger;
        }

        class ConsoleLogWithContext : ConsoleLog, ILogWithContext
        {
        }
    }
}
