// Stand-in of the server core: the kinds of project trigger filter.
namespace Octopus.Core.Resources.Triggers
{
    public enum TriggerFilterType
    {
        MachineFilter
    }
}
