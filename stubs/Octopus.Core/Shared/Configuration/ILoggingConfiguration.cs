// Stand-in of the server core: where the server writes its own log files.
namespace Octopus.Shared.Configuration
{
    public interface ILoggingConfiguration
    {
        string LogsDirectory { get; }
    }
}
