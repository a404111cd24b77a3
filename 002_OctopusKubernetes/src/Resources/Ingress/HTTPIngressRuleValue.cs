/*
 * Holds the HTTP paths of one ingress rule; IngressRule.Http points here and Ingress walks these
 * paths.
 */
using System.Collections.Generic;

namespace Octopus.Kubernetes.Resources.Ingress
{
    //See https://github.com/kubernetes/client-go/blob/53c7adfd0294caa142d961e1f780f74081d5b15f/pkg/apis/networking/v1/types.go#L235
    public class HTTPIngressRuleValue
    {
        public IEnumerable<HTTPIngressPath> Paths { get; set; } 
    }
}
