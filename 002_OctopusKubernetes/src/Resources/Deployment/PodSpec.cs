/*
 * Models a pod spec with one stored container list and two views of it. Containers yields the
 * entries whose IsInitContainer is false, and InitContainers yields those where it is true. Each
 * view passes through NullCollectionWithNull. Volumes and image pull secrets go through
 * NullEmptyCollection. The security context is returned only when its HasValues is true, and the
 * grace period is kept as a trimmed string.
 */
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.Deployment
{
    public class PodSpec
    {
        IEnumerable<object> volumes;
        IEnumerable<LocalObjectReference> imagePullSecrets;
        IEnumerable<Container> containers;
        PodSecurityContext securityContext;
        string terminationGracePeriodSeconds;

        /// <summary>
        /// Setting Containers stores every container, init containers included. Both getters split
        /// them again by IsInitContainer.
        /// </summary>
        public IEnumerable<Container> Containers { get => containers.Where(c => !c.IsInitContainer).NullCollectionWithNull(); set => containers = value; }

        public IEnumerable<Container> InitContainers => containers.Where(c => c.IsInitContainer).NullCollectionWithNull();

        public IEnumerable<object> Volumes { get => volumes.NullEmptyCollection(); set => volumes = value; }

        public IEnumerable<LocalObjectReference> ImagePullSecrets { get => imagePullSecrets.NullEmptyCollection(); set => imagePullSecrets = value; }

        public PodSecurityContext SecurityContext { get => securityContext?.HasValues() ?? false ? securityContext : null; set => securityContext = value; }

        public Affinity Affinity { get; set; }

        public string TerminationGracePeriodSeconds { get => terminationGracePeriodSeconds.GetTrimmedOrNullField(); set => terminationGracePeriodSeconds = value; }

        [YamlIgnore]
        public bool TerminationGracePeriodSecondsValid => terminationGracePeriodSeconds.IsEmptyVariableOrNumber();
    }
}
