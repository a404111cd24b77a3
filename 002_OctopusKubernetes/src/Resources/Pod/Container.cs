namespace Octopus.Kubernetes.Resources.Pod
{
    /// <summary>
    /// A pod's container: the fields and checks of a deployment's container, as its own type so
    /// rules can tell the two apart.
    /// </summary>
    public class Container : Deployment.Container
    {
    }
}
