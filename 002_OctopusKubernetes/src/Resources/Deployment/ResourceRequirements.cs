/*
 * Pairs limits and requests, each returned only when its details report values. HasValues is true
 * when either survives, so empty detail objects are treated as absent.
 */
namespace Octopus.Kubernetes.Resources.Deployment
{
    public class ResourceRequirements : IHasValue
    {
        ResourceRequirementsDetails limits;
        ResourceRequirementsDetails requests;

        public ResourceRequirementsDetails Limits { get => limits?.HasValues() ?? false ? limits : null; set => limits = value; }

        public ResourceRequirementsDetails Requests { get => requests?.HasValues() ?? false ? requests : null; set => requests = value; }

        public bool HasValues()
        {
            return Limits != null ||
                   Requests != null;
        }
    }
}
