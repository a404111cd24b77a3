// Stand-in of the server core: where the server keeps its task log files.
namespace Octopus.Core.Tasks
{
    public interface IActivityLogConfigurationStore
    {
        string GetLogDirectory();
    }
}
