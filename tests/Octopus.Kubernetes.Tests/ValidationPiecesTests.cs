/*
 * Checks the validation rules for three kinds of YAML input: YAML written in a raw YAML step,
 * Kubernetes objects passed to the containers step's preparation, and manifest files. Each case is
 * compared against the messages or codes it reports. The YAML templates carry upper-case
 * placeholders that the helpers swap in with string Replace, so one template covers the valid case
 * and each broken field. ValidateStep goes through Validate and returns messages, while
 * ValidatePrepared and ValidateManifests go through Prepare and return the errors or their codes.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Extensibility.Validation;
using Xunit;
using static Octopus.Kubernetes.Tests.StepRunner;

namespace Octopus.Kubernetes.Tests
{
    public class ValidationPiecesTests
    {
        /// <summary>
        /// DELAY sets the readiness initialDelaySeconds and SECONDS the tolerationSeconds; with 5
        /// and 300 the document reports nothing.
        /// </summary>
        const string StepDeployment = @"
apiVersion: apps/v1
kind: Deployment
metadata:
  name: web
  namespace: shop
spec:
  selector:
    matchLabels:
      app: web
  strategy:
    type: RollingUpdate
    rollingUpdate:
      maxSurge: 25%
      maxUnavailable: 0
  template:
    metadata:
      labels:
        app: web
    spec:
      initContainers:
      - name: migrate
        image: shop/migrate
        volumeMounts:
        - name: config
          mountPath: /config
      containers:
      - name: web
        image: shop/web
        ports:
        - containerPort: 80
        readinessProbe:
          initialDelaySeconds: DELAY
          httpGet:
            path: /health
            port: 80
      volumes:
      - name: config
        configMap:
          name: web-config
          items:
          - key: settings
            path: settings.json
      - name: scratch
        emptyDir:
          sizeLimit: 1Gi
      - name: info
        downwardAPI:
          items:
          - path: labels
      tolerations:
      - key: spot
        operator: Exists
        tolerationSeconds: SECONDS
      affinity:
        podAntiAffinity:
          requiredDuringSchedulingIgnoredDuringExecution:
          - topologyKey: kubernetes.io/hostname
            labelSelector:
              matchLabels:
                app: web
        nodeAffinity:
          requiredDuringSchedulingIgnoredDuringExecution:
            nodeSelectorTerms:
            - matchExpressions:
              - key: cores
                operator: Gt
                values: ['3']
";

        /// <summary>
        /// Begins with a newline and ---, so it can be appended straight after StepDeployment as
        /// further documents.
        /// </summary>
        const string StepResources = @"
---
apiVersion: v1
kind: Service
metadata:
  name: web
  namespace: shop
spec:
  ports:
  - port: 80
    targetPort: 8080
---
apiVersion: extensions/v1beta1
kind: Ingress
metadata:
  name: web
  namespace: shop
spec:
  rules:
  - host: shop.example.com
    http:
      paths:
      - path: /
        backend:
          serviceName: web
          servicePort: 80
---
apiVersion: v1
kind: ConfigMap
metadata:
  name: web-config
  namespace: shop
data:
  settings: '{}'
";

        /// <summary>
        /// LABEL is a label key; NODE_WEIGHT, NODE_KEY and NODE_OPERATOR fill the node affinity
        /// term, POD_WEIGHT and POD_KEY the pod affinity term.
        /// </summary>
        const string PreparedDeployment = @"
apiVersion: apps/v1
kind: Deployment
metadata:
  name: web
  labels:
    LABEL: web
spec:
  template:
    spec:
      containers:
      - name: web
        image: shop/web
      affinity:
        nodeAffinity:
          preferredDuringSchedulingIgnoredDuringExecution:
          - weight: NODE_WEIGHT
            preference:
              matchExpressions:
              - key: NODE_KEY
                operator: NODE_OPERATOR
                values: [ssd]
        podAffinity:
          preferredDuringSchedulingIgnoredDuringExecution:
          - weight: POD_WEIGHT
            podAffinityTerm:
              topologyKey: zone
              labelSelector:
                matchLabels:
                  POD_KEY: cache
";

        /// <summary>
        /// SUCCESS sets the readiness successThreshold; MOUNT is the key of the mount's name field,
        /// so name keeps it valid and any other key leaves the mount unnamed.
        /// </summary>
        const string ManifestDeployment = @"
apiVersion: apps/v1
kind: Deployment
metadata:
  name: web
spec:
  template:
    spec:
      containers:
      - name: web
        ports:
        - containerPort: 80
        readinessProbe:
          successThreshold: SUCCESS
          httpGet:
            path: /health
            port: http
        volumeMounts:
        - MOUNT: data
          mountPath: /data
";

        /// <summary>
        /// Uses the same placeholders as the Deployment, so one bad value is reported once for each
        /// kind.
        /// </summary>
        const string ManifestPod = @"
apiVersion: v1
kind: Pod
metadata:
  name: worker
spec:
  containers:
  - name: worker
    readinessProbe:
      successThreshold: SUCCESS
      tcpSocket:
        port: 9000
    volumeMounts:
    - MOUNT: data
      mountPath: /data
";

        /// <summary>
        /// BACKEND_PORT sets the default backend port.
        /// </summary>
        const string ManifestIngress = @"
apiVersion: extensions/v1beta1
kind: Ingress
metadata:
  name: web
spec:
  backend:
    serviceName: web
    servicePort: BACKEND_PORT
  rules:
  - host: shop.example.com
    http:
      paths:
      - path: /
        backend:
          serviceName: web
          servicePort: 80
";

        /// <summary>
        /// SPEC is replaced by the body of a flow mapping, which the braces around it close.
        /// </summary>
        const string ManifestNetworkPolicy = @"
apiVersion: networking.k8s.io/v1
kind: NetworkPolicy
metadata:
  name: web
spec: {SPEC}
";

        /// <summary>
        /// Has no egress list: rows append egress: [] for the valid form, and leaving it out gives
        /// NETWORK_POLICY_EGRESS_EMPTY.
        /// </summary>
        const string Policy = "podSelector: {matchLabels: {app: web}}, policyTypes: [Ingress, Egress], " +
                              "ingress: [{from: [{podSelector: {matchLabels: {app: shop}}}], ports: [{protocol: TCP, port: 80}]}]";

        [Fact]
        public void StepResourceDefinitionsAreValidatedByKind()
        {
            Assert.Empty(ValidateStep(StepDeployment.Replace("DELAY", "5").Replace("SECONDS", "300")));

            // A negative toleration gives exactly this message, compared word for word.
            Assert.Equal(new[] { "Toleration Seconds must must be a positive integer" },
                ValidateStep(StepDeployment.Replace("DELAY", "5").Replace("SECONDS", "-1")));
        }

        [Theory]
        [InlineData("'#{ReadinessDelay}'", false)]
        [InlineData("0", true)]
        public void StepContainerProbeFieldsMustBePositiveNumbers(string initialDelaySeconds, bool reported)
        {
            // A quoted variable reference is accepted, while 0 is reported with a general
            // formatting message rather than one naming the field.
            var errors = ValidateStep(StepDeployment.Replace("DELAY", initialDelaySeconds).Replace("SECONDS", "300"));

            Assert.Equal(reported ? new[] { "Some fields were not formatted correctly and may be missing" } : new string[0], errors);
        }

        [Fact]
        public void PreparedDeploymentObjectsAreValidated()
        {
            // Valid baseline; the Service object also has an Octopus.Project label and the blank
            // object is {}, yet nothing is reported.
            Assert.Empty(ValidatePrepared("app", "50", "disktype", "In", "10", "app"));

            // A label key starting with Octopus.Project gives one prefix code, and the Service
            // object's own such label adds no second code.
            Assert.Equal(new[] { "DEPLOYMENT_LABEL_PREFIX" }, ValidatePrepared("Octopus.Project", "50", "disktype", "In", "10", "app").Select(e => e.Code));
        }

        /// <summary>
        /// Each row breaks one value from the valid set: weight 0, a node key with a space,
        /// operator Near, a pod label key with a space.
        /// </summary>
        [Theory]
        [InlineData("0", "disktype", "In", "10", "app", "NODE_AFFINITY_WEIGHT")]
        [InlineData("50", "disk type", "In", "10", "app", "NODE_AFFINITY_INVALID_CHARACTERS")]
        [InlineData("50", "disktype", "Near", "10", "app", "NODE_AFFINITY_INVALID_OPERATOR")]
        [InlineData("50", "disktype", "In", "10", "my app", "POD_AFFINITY_INVALID_CHARACTERS")]
        public void PreparedDeploymentAffinityIsReadFromTheYaml(string nodeWeight, string nodeKey, string nodeOperator, string podWeight, string podKey, string code)
        {
            Assert.Equal(new[] { code }, ValidatePrepared("app", nodeWeight, nodeKey, nodeOperator, podWeight, podKey).Select(e => e.Code));
        }

        [Fact]
        public void ManifestFilesAreValidatedByKind()
        {
            // Valid baseline for all four manifest kinds.
            Assert.Empty(ValidateManifests("1", "name", "80", Policy + ", egress: []"));

            // Backend port 70000 is above the port range.
            Assert.Equal(new[] { "INGRESS_BACKEND_HAS_INVALID_PORT" }, ValidateManifests("1", "name", "70000", Policy + ", egress: []"));
        }

        [Theory]
        [InlineData("http:")]
        [InlineData("http: {}")]
        public void AnIngressRuleWithoutPathsIsReportedNotThrown(string http)
        {
            // Replaces the rule's http block with an http key whose value is null or an empty
            // mapping; if this text stops matching StepResources exactly, Replace changes nothing.
            var step = Step((K + "CustomResourceYaml", StepDeployment.Replace("DELAY", "5").Replace("SECONDS", "300") +
                StepResources.Replace("    http:\n      paths:\n      - path: /\n        backend:\n          serviceName: web\n          servicePort: 80\n", $"    {http}\n")));

            // Validation of the step itself passes.
            Assert.Empty(Validate("Octopus.KubernetesDeployRawYaml", step));
            // Preparation reports the bad rule as a code instead of throwing.
            Assert.Equal(new[] { "INGRESS_RULE_HTTP_VALUE_IS_INVALID" }, Prepare("Octopus.KubernetesDeployRawYaml", step).Select(e => e.Code));
        }

        /// <summary>
        /// The threshold abc gives two codes for the Deployment and two for the Pod; the mount key
        /// volume gives the mount name code twice per kind; the last rows check a missing egress
        /// list and an empty selector.
        /// </summary>
        [Theory]
        [InlineData("abc", "name", Policy + ", egress: []", "DEPLOYMENT_HAS_INVALID_READINESS_SUCCESS_THRESHOLD", "DEPLOYMENT_CONTAINER_READINESS_SUCCESS_THRESHOLD", "POD_HAS_INVALID_READINESS_SUCCESS_THRESHOLD", "POD_CONTAINER_READINESS_SUCCESS_THRESHOLD")]
        [InlineData("1", "volume", Policy + ", egress: []", "DEPLOYMENT_CONTAINER_VOLUME_MOUNT_NAME_IS_INVALID", "DEPLOYMENT_CONTAINER_VOLUME_MOUNT_NAME_IS_INVALID", "POD_CONTAINER_VOLUME_MOUNT_NAME_IS_INVALID", "POD_CONTAINER_VOLUME_MOUNT_NAME_IS_INVALID")]
        [InlineData("1", "name", Policy, "NETWORK_POLICY_EGRESS_EMPTY")]
        [InlineData("1", "name", "podSelector: {}, policyTypes: [Ingress, Egress], ingress: [], egress: []", "NETWORK_POLICY_ALL_EMPTY", "NETWORK_POLICY_POD_SELECTOR_EMPTY")]
        public void ManifestRulesReportTheirOwnError(string successThreshold, string mountKey, string policy, params string[] codes)
        {
            // The backend port stays valid, so only the row's fields are reported; codes are
            // compared in order.
            Assert.Equal(codes, ValidateManifests(successThreshold, mountKey, "80", policy));
        }

        static string[] ValidateStep(string deployment)
        {
            // StepResources is appended so every case also has a Service, an Ingress and a
            // ConfigMap.
            return Validate("Octopus.KubernetesDeployRawYaml", Step((K + "CustomResourceYaml", deployment + StepResources)));
        }

        static List<ValidationError> ValidatePrepared(string label, string nodeWeight, string nodeKey, string nodeOperator, string podWeight, string podKey)
        {
            // Every placeholder must be replaced; a leftover one stays in the YAML as literal
            // text.
            var deployment = PreparedDeployment.Replace("LABEL", label).Replace("NODE_WEIGHT", nodeWeight).Replace("NODE_KEY", nodeKey)
                .Replace("NODE_OPERATOR", nodeOperator).Replace("POD_WEIGHT", podWeight).Replace("POD_KEY", podKey);
            // Objects are passed as Octopus.Kubernetes.Objects[name] with a matching .Kind
            // variable.
            return Prepare("Octopus.KubernetesDeployContainers", Step(
                ("Octopus.Kubernetes.Objects[web]", deployment), ("Octopus.Kubernetes.Objects[web].Kind", "Deployment"),
                ("Octopus.Kubernetes.Objects[blank]", "{}"), ("Octopus.Kubernetes.Objects[blank].Kind", "Deployment"),
                ("Octopus.Kubernetes.Objects[service]", "kind: Service\nmetadata:\n  labels:\n    Octopus.Project: shop"), ("Octopus.Kubernetes.Objects[service].Kind", "Service")));
        }

        static IEnumerable<string> ValidateManifests(string successThreshold, string mountKey, string backendPort, string policy)
        {
            // Each template begins and ends with a newline, so every --- lands on a line of its
            // own between documents.
            var yaml = ManifestDeployment.Replace("SUCCESS", successThreshold).Replace("MOUNT", mountKey) + "---" + ManifestPod.Replace("SUCCESS", successThreshold).Replace("MOUNT", mountKey) +
                       "---" + ManifestIngress.Replace("BACKEND_PORT", backendPort) + "---" + ManifestNetworkPolicy.Replace("SPEC", policy);

            return Prepare("Octopus.KubernetesDeployRawYaml", Step((K + "CustomResourceYaml", yaml))).Select(e => e.Code).ToList();
        }
    }
}
