/*
 * Declares one check: whether an object currently holds any values.
 */
namespace Octopus.Kubernetes.Resources
{
    public interface IHasValue
    {
        bool HasValues();
    }
}
