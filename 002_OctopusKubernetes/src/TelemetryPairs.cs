/*
 * Defines three read-only pairings of Kubernetes resources: a deployment and a config map, a
 * deployment and a secret, and an ingress and a service, each set once through its constructor and
 * exposed through get-only properties.
 */
using Octopus.Kubernetes.Resources;
using Octopus.Kubernetes.Resources.Configmap;
using Octopus.Kubernetes.Resources.Deployment;
using Octopus.Kubernetes.Resources.Ingress;
using Octopus.Kubernetes.Resources.Service;

namespace Octopus.Kubernetes {
    public class DeploymentConfigMapPair {
        /// <summary>
        /// Arguments are stored as given with no null check, so either member may be null.
        /// </summary>
        public DeploymentConfigMapPair(Deployment deployment, ConfigMap configMap) {
            Deployment = deployment;
            ConfigMap = configMap;
        }

        public Deployment Deployment { get; }
        public ConfigMap ConfigMap { get; }
    }

    public class DeploymentSecretPair {
        public DeploymentSecretPair(Deployment deployment, Secret secret) {
            Deployment = deployment;
            Secret = secret;
        }

        public Deployment Deployment { get; }
        public Secret Secret { get; }
    }

    public class IngressServicePair {
        public IngressServicePair(Ingress ingress, Service service) {
            Ingress = ingress;
            Service = service;
        }

        public Ingress Ingress { get; }
        public Service Service { get; }
    }
}
