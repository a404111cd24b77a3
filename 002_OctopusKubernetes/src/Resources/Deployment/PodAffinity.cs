/*
 * Groups weighted preferred terms and required terms for pod affinity. Each getter passes its
 * stored list through NullCollectionWithNoValues, and HasValues reports whether either getter
 * returns a non-null list.
 */
using System.Collections.Generic;

namespace Octopus.Kubernetes.Resources.Deployment
{
    public class PodAffinity : IHasValue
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
        /// Reads the properties rather than the fields, so a list that the getter reduces to null
        /// counts as absent, even when the field itself was set.
        /// </summary>
        public bool HasValues()
        {
            return PreferredDuringSchedulingIgnoredDuringExecution != null ||
                   RequiredDuringSchedulingIgnoredDuringExecution != null;
        }
    }
}
