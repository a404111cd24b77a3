/*
 * Mirrors PodAffinity for anti-affinity, with a weighted preferred list and a required list. Both
 * getters filter their stored list through NullCollectionWithNoValues before returning it.
 */
using System.Collections.Generic;

namespace Octopus.Kubernetes.Resources.Deployment
{
    public class PodAntiAffinity : IHasValue
    {
        IEnumerable<WeightedPodAffinityTerm> preferredDuringSchedulingIgnoredDuringExecution;
        IEnumerable<PodAffinityTerm> requiredDuringSchedulingIgnoredDuringExecution;

        public IEnumerable<WeightedPodAffinityTerm> PreferredDuringSchedulingIgnoredDuringExecution {
            get => preferredDuringSchedulingIgnoredDuringExecution.NullCollectionWithNoValues();
            set => preferredDuringSchedulingIgnoredDuringExecution = value;
        }

        public IEnumerable<PodAffinityTerm> RequiredDuringSchedulingIgnoredDuringExecution {
            get => requiredDuringSchedulingIgnoredDuringExecution.NullCollectionWithNoValues();
            set => requiredDuringSchedulingIgnoredDuringExecution = value;
        }


        /// <summary>
        /// True when either filtered getter returns a list. Setting a list that the filter turns
        /// into null therefore leaves the whole anti-affinity empty.
        /// </summary>
        public bool HasValues()
        {
            return PreferredDuringSchedulingIgnoredDuringExecution != null ||
                   RequiredDuringSchedulingIgnoredDuringExecution != null;
        }
    }
}
