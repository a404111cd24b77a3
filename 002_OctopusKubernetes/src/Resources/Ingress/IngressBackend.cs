using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.Ingress
{
    //See https://github.com/kubernetes/client-go/blob/53c7adfd0294caa142d961e1f780f74081d5b15f/pkg/apis/networking/v1/types.go#L295
    public class IngressBackend: IHasValue
    {
        /// <summary>
        /// The backend of a route. HasValues is false when both fields are blank, and owners then
        /// hide it.
        /// </summary>
        private string serviceName;
        private string servicePort;


        public string ServiceName
        {
            get => serviceName.GetTrimmedOrNullField();
            set => serviceName = value;
        }

        [YamlIgnore]
        public bool ServiceNameValid => ServiceName.IsVariableOrRegex(ResourceValidation.DeploymentNameRegex);

        // This can be an empty string for the Octopus
        // UI, and exists as an unset field (serviceName: {}) in YAML importing
        public string ServicePort
        {
            get => servicePort.GetTrimmedOrNullField();
            set => servicePort = value;
        }

        [YamlIgnore]
        // The value can be a variable, name or number
        public bool ServicePortValid => ServicePort != null && ServicePort.IsEmptyVariableNameOrNumber(1, 65535);

        /// <summary>
        /// The backend counts as present if either field is non-blank.
        /// </summary>
        public bool HasValues() => ServiceName != null || ServicePort != null;
    }
}
