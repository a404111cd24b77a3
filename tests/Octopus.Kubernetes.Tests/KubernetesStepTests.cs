/*
 * Exercises the Kubernetes action handlers from the registered module end to end. Tests build step
 * variables with StepRunner.Step, usually push them through Run (validate, prepare, execute) and
 * then inspect the resulting RunCalamariCommand: its data files, variables, tools, arguments and
 * staging flag. ContainersStep and FeaturesStep build on each other, so a test can start from a
 * complete containers step and override single variables through the trailing params, because
 * later names replace earlier ones in Step. Failure cases call Execute directly to get past
 * validation. InvalidSteps feeds a theory that compares validation messages, in order, with what
 * each broken step should report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Extensibility.Actions;
using Octopus.Extensibility.Actions.Calamari;
using Octopus.Extensibility.Actions.CommandBuilders;
using Xunit;
using static Octopus.Kubernetes.Tests.StepRunner;

namespace Octopus.Kubernetes.Tests
{
    public class KubernetesStepTests
    {
        /// <summary>
        /// Action type of the containers step, kept as a constant so InlineData attributes can use
        /// it too.
        /// </summary>
        const string Containers = "Octopus.KubernetesDeployContainers";
        /// <summary>
        /// Five feature ids joined by commas into a single Octopus.Action.EnabledFeatures value, so
        /// FeaturesStep turns on service, ingress, config map, secret and custom resource output
        /// together.
        /// </summary>
        const string AllFeatures = "Octopus.Features.KubernetesService,Octopus.Features.KubernetesIngress,Octopus.Features.KubernetesConfigMap,Octopus.Features.KubernetesSecret,Octopus.Features.KubernetesCustomResource";

        /// <summary>
        /// Two containers, web and proxy, each with ports given as key/value pairs of port name and
        /// number; Step turns the array into JSON.
        /// </summary>
        static readonly object[] TwoContainers =
        {
            new { Name = "web", Ports = new[] { new { key = "http", value = "80" }, new { key = "metrics", value = "9090" } } },
            new { Name = "proxy", Ports = new[] { new { key = "proxy", value = "8080" } } }
        };

        /// <summary>
        /// The metrics port has a nodePort but no targetPort, which
        /// DeployServiceWritesTheServiceWithItsSelector relies on for its empty targetPort line.
        /// </summary>
        static readonly object[] TwoServicePorts = { new { name = "http", port = "80", targetPort = "http" }, new { name = "metrics", port = "9090", nodePort = "30090" } };

        /// <summary>
        /// Image and feed variables for one container under Octopus.Action.Package[name]; every
        /// container gets FeedId Feeds-2, which is why the tests expect a single pull secret.
        /// </summary>
        static (string, object)[] Feed(string container) => new (string, object)[]
        {
            ($"Octopus.Action.Package[{container}].Image", $"registry.example.com/{container}:1.0"), ($"Octopus.Action.Package[{container}].FeedId", "Feeds-2"),
            ($"Octopus.Action.Package[{container}].Feed.Username", "deployer"), ($"Octopus.Action.Package[{container}].Feed.Password", "s3cret"),
            ($"Octopus.Action.Package[{container}].Registry", "registry.example.com")
        };

        /// <summary>
        /// Smallest deployable containers step; the pairs in more come last, so in Step they
        /// replace same-named earlier pairs, e.g. a new Containers value replaces TwoContainers.
        /// </summary>
        static Dictionary<string, string> ContainersStep(params (string, object)[] more) =>
            Step(new (string, object)[] { (K + "DeploymentName", "web"), (K + "Containers", TwoContainers) }.Concat(Feed("web")).Concat(Feed("proxy")).Concat(more).ToArray());

        /// <summary>
        /// Adds service, ingress, TLS certificate, config map, secret and custom resource settings
        /// on top of ContainersStep; the log.level value refers to #{LogLevel} so substitution
        /// inside config map values can be checked.
        /// </summary>
        static Dictionary<string, string> FeaturesStep(params (string, object)[] more) => ContainersStep(new (string, object)[]
        {
            ("Octopus.Action.EnabledFeatures", AllFeatures), (K + "ServiceName", "web-svc"), (K + "ServicePorts", TwoServicePorts),
            (K + "IngressName", "web-ingress"), (K + "IngressRules", new[] { new { host = "shop.example.com", http = new { paths = new[] { new { key = "/", value = "80" }, new { key = "/metrics", value = "9090" } } } } }),
            (K + "IngressTlsCertificates", new[] { new { CertificateVariableName = "ShopCertificate", Hosts = new[] { "shop.example.com" } } }),
            ("ShopCertificate", "Certificates-1"), ("ShopCertificate.CertificatePem", "PEM"), ("ShopCertificate.PrivateKey", "KEY"),
            (K + "ConfigMapName", "web-settings"), (K + "ConfigMapValues", new Dictionary<string, string> { { "app.json", "{}" }, { "log.level", "#{LogLevel}" } }), ("LogLevel", "info"),
            (K + "SecretName", "web-secrets"), (K + "SecretValues", new Dictionary<string, string> { { "db-password", "hunter2" }, { "api-key", "k-123" } }),
            (K + "CustomResourceYaml", "kind: ServiceMonitor\nmetadata:\n  name: web-monitor\n---\nkind: PodDisruptionBudget\nmetadata:\n  name: web-pdb\n")
        }.Concat(more).ToArray());

        [Fact]
        public void DeployContainersWritesTheDeploymentAndOnePullSecretPerFeed()
        {
            // Run also asserts that validation and preparation report nothing before executing.
            var command = Run(Containers, ContainersStep());

            Assert.Equal(KnownCalamariCommands.RunScript, command.Command);
            // The key order is compared too: only the deployment and one pull secret file, with
            // nothing written for features that are not enabled.
            Assert.Equal(new[] { "deployment.yml", "secret.yml" }, command.DataFiles.Keys);
            Assert.Contains("image: registry.example.com/web:1.0", command.DataFiles["deployment.yml"]);
            Assert.Contains("image: registry.example.com/proxy:1.0", command.DataFiles["deployment.yml"]);
            // Both containers' FeedId is Feeds-2, so the pod spec lists exactly one pull secret,
            // named from the lower-cased feed id.
            Assert.Contains("imagePullSecrets:\n      - name: octopus-feedcred-feeds-2\n", command.DataFiles["deployment.yml"]);
            Assert.Equal("octopus-feedcred-feeds-2", command.Variable(K + "SecretNames"));
            Assert.Equal("web", command.Variable(K + "ComputedDeploymentName"));
            // With no features enabled the config map flag variable is the string False.
            Assert.Equal("False", command.Variable(K + "KubernetesConfigMapEnabled"));
            // Both a Bash and a PowerShell script body are expected, so the command can run either
            // shell.
            Assert.StartsWith("#!/bin/bash", command.Variable("Octopus.Action.Script.ScriptBody[Bash]"));
            Assert.Contains("$OctopusParameters[", command.Variable("Octopus.Action.Script.ScriptBody[PowerShell]"));
        }

        [Fact]
        public void DeployContainersWithEveryFeatureWritesEachResource()
        {
            var command = Run(Containers, FeaturesStep());

            // Each config map and secret value gets its own file, named by its key plus .config or
            // .secret, placed between the other resource files in this order.
            Assert.Equal(new[] { "deployment.yml", "service.yml", "ingress.yml", "app.json.config", "log.level.config", "secret.yml", "db-password.secret", "api-key.secret", "customresource.yml" }, command.DataFiles.Keys);
            Assert.Contains("selector:\n    Octopus.Kubernetes.DeploymentName: web\n", command.DataFiles["service.yml"]);
            // Both ingress paths are backed by web-svc, so splitting on that text gives three
            // parts and a count of two.
            Assert.Equal(2, command.DataFiles["ingress.yml"].Split("serviceName: web-svc").Length - 1);
            // The ingress file keeps the #{ShopCertificate} reference as written, while
            // SecretNames on the next check carries the evaluated id Certificates-1.
            Assert.Contains("secretName: octopus-certificate-#{ShopCertificate}", command.DataFiles["ingress.yml"]);
            // The #{LogLevel} reference in the config map value is evaluated to info.
            Assert.Equal("info", command.DataFiles["log.level.config"]);
            // The feed pull secret comes first, then the certificate secret named from the
            // evaluated certificate id.
            Assert.Equal("octopus-feedcred-feeds-2,octopus-certificate-Certificates-1", command.Variable(K + "SecretNames"));
            // Each custom resource name gets the lower-cased deployment id appended, e.g.
            // web-monitor with Deployments-12 gives web-monitor-deployments-12, then a colon and
            // its kind.
            Assert.Equal("web-monitor-deployments-12:ServiceMonitor,web-pdb-deployments-12:PodDisruptionBudget", command.Variable(K + "CustomResourceNames"));
            Assert.Equal(new[] { "True", "True" }, new[] { command.Variable(K + "KubernetesConfigMapEnabled"), command.Variable(K + "KubernetesSecretEnabled") });
            // Each secret value is also passed as a sensitive variable named by its key.
            Assert.Contains(new CommandVariable("db-password", "hunter2", true), command.Variables);
        }

        [Fact]
        public void DeployContainersBlueGreenNamesTheDeploymentPerDeployment()
        {
            // BlueGreen is the only variable added to the full features step.
            var command = Run(Containers, FeaturesStep((K + "DeploymentStyle", "BlueGreen")));

            // The reference carries a ToLower filter, which VariableDictionary leaves unreplaced,
            // so the expected name still contains it literally.
            const string name = "web-#{Octopus.Deployment.Id | ToLower}";
            Assert.Equal(name, command.Variable(K + "ComputedDeploymentName"));
            Assert.Contains($"name: {name}\n", command.DataFiles["deployment.yml"]);
            Assert.Contains($"selector:\n    Octopus.Kubernetes.DeploymentName: {name}\n", command.DataFiles["service.yml"]);
            // A BlueGreen deployment is expected to have no strategy block.
            Assert.DoesNotContain("strategy:", command.DataFiles["deployment.yml"]);
        }

        [Fact]
        public void DeployContainersReadsFeedCredentialsUnderTheContainerNameAsEntered()
        {
            // Built from Step rather than ContainersStep: one container whose name has an
            // underscore, with its feed variables keyed by web_app exactly.
            var step = Step(new (string, object)[] { (K + "DeploymentName", "web"), (K + "Containers", new[] { new { Name = "web_app" } }) }.Concat(Feed("web_app")).ToArray());

            // Execute is used instead of Run, so no validation is applied to the name web_app.
            var command = Execute(Containers, step);

            // The YAML names the container web-app, yet its image and pull secret still come from
            // the variables keyed by web_app.
            Assert.Contains("- name: web-app\n        image: registry.example.com/web_app:1.0\n      imagePullSecrets:\n      - name: octopus-feedcred-feeds-2\n", command.DataFiles["deployment.yml"]);
            Assert.Equal("octopus-feedcred-feeds-2", command.Variable(K + "SecretNames"));
        }

        [Fact]
        public void DeployContainersKeepsASecuritySettingGivenAlone()
        {
            // The second Containers pair replaces TwoContainers, leaving only web with a security
            // context; the proxy feed variables remain but no container uses them.
            var command = Run(Containers, ContainersStep((K + "PodSecuritySupplementalGroups", "1000,2000"), (K + "Containers", new[]
                { new { Name = "web", SecurityContext = new { AllowPrivilegeEscalation = "False", Privileged = "False", RunAsNonRoot = "False", ReadOnlyRootFilesystem = "True" } } })));

            // The comma-separated groups become a YAML flow sequence with each entry tagged !!int.
            Assert.Contains("securityContext:\n        supplementalGroups: [!!int 1000, !!int 2000]\n", command.DataFiles["deployment.yml"]);
            // The string True is kept quoted rather than turned into a YAML boolean.
            Assert.Contains("readOnlyRootFilesystem: \"True\"\n", command.DataFiles["deployment.yml"]);
        }

        [Fact]
        public void DeployRawYamlInlineLabelsEachResource()
        {
            // Three documents, Deployment, Service and Ingress, written with flow-style metadata.
            var command = Run("Octopus.KubernetesDeployRawYaml", Step((K + "CustomResourceYaml", "kind: Deployment\nmetadata: {name: web, namespace: shop}\nspec:\n  selector: {matchLabels: {app: web}}\n" +
                "  template: {metadata: {labels: {app: web}}, spec: {containers: [{name: web, ports: [{containerPort: 80}]}]}}\n---\nkind: Service\nmetadata: {name: web-svc, namespace: shop}\n" +
                "---\nkind: Ingress\nmetadata: {name: web, namespace: shop}\n")));

            Assert.Equal("customresource.yml", command.Variable(K + "CustomResourceYamlFileName"));
            // Each of the three resources carries the action id label, lower-cased from Actions-3;
            // the output quotes its keys, so the split counts three occurrences.
            Assert.Equal(3, command.DataFiles["customresource.yml"].Split("\"Octopus.Action.Id\": \"actions-3\"").Length - 1);
            Assert.Contains("\"name\": \"web-svc\"", command.DataFiles["customresource.yml"]);
            // Inline YAML needs no package staged.
            Assert.False(command.StagedPackage);
        }

        [Fact]
        public void DeployRawYamlFromAPackageSubstitutesInTheNamedFiles()
        {
            // Package source with a file glob instead of inline YAML.
            var command = Run("Octopus.KubernetesDeployRawYaml", Step(("Octopus.Action.Script.ScriptSource", "Package"), (K + "CustomResourceYamlFileName", "manifests/*.yml")));

            // The file pattern is passed on unchanged as the target files for variable
            // substitution.
            Assert.Equal("manifests/*.yml", command.Variable("Octopus.Action.SubstituteInFiles.TargetFiles"));
            Assert.True(command.StagedPackage);
            // Nothing is written inline when the manifests come from the package.
            Assert.Empty(command.DataFiles);
        }

        [Fact]
        public void DeployServiceWritesTheServiceWithItsSelector()
        {
            // SelectorLabels is an object, so Step turns it into JSON before the handler reads it.
            var command = Run("Octopus.KubernetesDeployService", Step((K + "ServiceName", "shop"), (K + "ServiceType", "LoadBalancer"), (K + "ServicePorts", TwoServicePorts),
                (K + "ServiceLoadBalancerIp", "10.0.0.10"), (K + "SelectorLabels", new { app = "shop", tier = "web" })));

            var yaml = command.DataFiles["service.yml"];
            // Selector labels appear in the order given, followed by loadBalancerIP.
            Assert.Contains("selector:\n    app: shop\n    tier: web\n  loadBalancerIP: 10.0.0.10\n", yaml);
            // The metrics port has no targetPort in TwoServicePorts, so its line is left empty,
            // while nodePort 30090 is kept.
            Assert.Contains("  - name: metrics\n    port: 9090\n    targetPort: \n    nodePort: 30090\n", yaml);
        }

        [Fact]
        public void DeployIngressWritesATlsSecretPerCertificate()
        {
            // Each path's option names the service it routes to; the two certificates use separate
            // variable names.
            var command = Run("Octopus.KubernetesDeployIngress", Step((K + "IngressName", "shop"), (K + "DefaultRulePort", "80"), (K + "DefaultRuleServiceName", "shop"),
                (K + "IngressRules", new[] { new { host = "shop.example.com", http = new { paths = new[] { new { key = "/", value = "80", option = "shop" }, new { key = "/api", value = "8080", option = "shop-api" } } } } }),
                (K + "IngressTlsCertificates", new[] { new { CertificateVariableName = "Shop", Hosts = new[] { "shop.example.com" } }, new { CertificateVariableName = "Api", Hosts = new[] { "api.example.com" } } }),
                ("Shop", "Certificates-1"), ("Shop.CertificatePem", "PEM-1"), ("Shop.PrivateKey", "KEY-1"), ("Api", "Certificates-2"), ("Api.CertificatePem", "PEM-2"), ("Api.PrivateKey", "KEY-2")));

            // The /api path routes to shop-api on 8080, and the default backend from
            // DefaultRuleServiceName follows the rules.
            Assert.Contains("serviceName: shop-api\n          servicePort: 8080\n  backend:\n    serviceName: shop\n", command.DataFiles["ingress.yml"]);
            Assert.Contains("\"tls.key\": \"S0VZLTI=\"", command.DataFiles["secret.yml"]);
            // Two certificates give two secrets of type kubernetes.io/tls.
            Assert.Equal(2, command.DataFiles["secret.yml"].Split("\"type\": \"kubernetes.io/tls\"").Length - 1);
            // Secret names use the evaluated certificate ids, in the order the certificates are
            // listed.
            Assert.Equal("octopus-certificate-Certificates-1,octopus-certificate-Certificates-2", command.Variable(K + "SecretNames"));
            // Four sensitive variables under Octopus.Kubernetes.Secrets[ are expected with two
            // certificates configured.
            Assert.Equal(4, command.Variables.Count(v => v.Name.StartsWith("Octopus.Kubernetes.Secrets[") && v.Sensitive));
        }

        [Fact]
        public void DeployConfigMapWritesAFilePerValue()
        {
            // One key contains a space and one value refers to #{Greeting}.
            var command = Run("Octopus.KubernetesDeployConfigMap", Step((K + "ConfigMapName", "shop-settings"),
                (K + "ConfigMapValues", new Dictionary<string, string> { { "app.json", "{}" }, { "my key", "#{Greeting}" } }), ("Greeting", "hello")));

            // The whole dictionary is compared: my key becomes my-key.config and #{Greeting} is
            // evaluated to hello.
            Assert.Equal(new Dictionary<string, string> { { "app.json.config", "{}" }, { "my-key.config", "hello" } }, command.DataFiles);
            // The original key, space included, maps to the generated file name.
            Assert.Equal("my-key.config", command.Variable(K + "ConfigMapData[my key].FileName"));
            Assert.Equal("shop-settings", command.Variable(K + "ComputedConfigMapName"));
            Assert.Equal("True", command.Variable(K + "KubernetesConfigMapEnabled"));
        }

        [Fact]
        public void DeploySecretWritesAFilePerValue()
        {
            var command = Run("Octopus.KubernetesDeploySecret", Step((K + "SecretName", "shop-secrets"),
                (K + "SecretValues", new Dictionary<string, string> { { "db-password", "hunter2" }, { "api-key", "k-123" } })));

            // Only the two secret files, named by key plus .secret.
            Assert.Equal(new Dictionary<string, string> { { "db-password.secret", "hunter2" }, { "api-key.secret", "k-123" } }, command.DataFiles);
            Assert.Equal("shop-secrets", command.Variable(K + "ComputedSecretName"));
            // Only the secret values are sensitive, and they follow the insertion order of
            // SecretValues.
            Assert.Equal(new[] { "db-password", "api-key" }, command.Variables.Where(v => v.Sensitive).Select(v => v.Name));
        }

        /// <summary>
        /// Inline with an Azure account is not staged; lower-case package with an AWS account is
        /// staged, so the source is matched without regard to case.
        /// </summary>
        [Theory]
        [InlineData("Inline", "AzureServicePrincipal", false)]
        [InlineData("package", "AmazonWebServicesAccount", true)]
        public void RunScriptStagesThePackageOnlyForAPackagedScript(string source, string account, bool staged)
        {
            var command = Run("Octopus.KubernetesRunScript", Step(("Octopus.Action.Script.ScriptSource", source), ("Octopus.Account.AccountType", account)));

            // Both account types give the Azure flavour.
            Assert.Equal(CalamariFlavour.CalamariAzure, command.Flavour);
            Assert.Equal(staged, command.StagedPackage);
            // The run script step adds no variables of its own.
            Assert.Empty(command.Variables);
        }

        [Fact]
        public void RunScriptRefusesARawScriptOnAnyTarget()
        {
            // With target type Ssh the raw script error is still the one raised, not the target
            // type error, so the raw script check comes first.
            var e = Assert.Throws<InvalidOperationException>(() => Execute("Octopus.KubernetesRunScript", Step(("OctopusUseRawScript", "True")), "Ssh"));
            Assert.Equal("Kubernetes steps do not support raw scripts", e.Message);
        }

        [Fact]
        public void HelmUpgradeStagesTheChartWithoutTools()
        {
            var command = Run("Octopus.HelmChartUpgrade", Step(("Octopus.Account.AccountType", "AzureServicePrincipal")));

            // The helm step uses the command name helm-upgrade rather than RunScript.
            Assert.Equal("helm-upgrade", command.Command);
            Assert.True(command.StagedPackage);
            // The Azure account adds one extensions argument, and no tools are listed.
            Assert.Equal(new[] { new KeyValuePair<string, string>("extensions", CalamariExtensions.Azure) }, command.Arguments);
            Assert.Empty(command.Tools);
        }

        [Fact]
        public void TheTargetTypesProviderGivesTheKubectlHealthCheck()
        {
            // The handler comes from the target types provider, not from the action handler list.
            var command = HealthCheck(Step(("Octopus.Account.AccountType", "AzureServicePrincipal")));

            Assert.Equal(CalamariFlavour.CalamariAzure, command.Flavour);
            Assert.Equal(KnownCalamariCommands.RunScript, command.Command);
            // The PowerShell body uses CRLF line breaks, the Bash body LF with a shebang; the
            // order of the two variables is compared too.
            Assert.Equal(new[]
            {
                new CommandVariable("Octopus.Action.Script.ScriptBody[PowerShell]", "Write-Host kubectl version to test connectivity\r\nkubectl version --short", false),
                new CommandVariable("Octopus.Action.Script.ScriptBody[Bash]", "#!/bin/bash\necho kubectl version to test connectivity\nkubectl version --short", false)
            }, command.Variables);
            // An Azure account brings these two tools, in this order.
            Assert.Equal(new[] { "Octopus.Dependencies.AzureCLI", "Octopus.Dependencies.AzureCmdlets" }, command.Tools.Select(t => t.Id));
            Assert.Equal(new[] { new KeyValuePair<string, string>("extensions", CalamariExtensions.Azure) }, command.Arguments);
            Assert.Empty(command.DataFiles);
            Assert.False(command.StagedPackage);
        }

        /// <summary>
        /// Each handler gets the full ContainersStep; an Ssh target and no target type at all (null
        /// becomes None in Context) must both be refused.
        /// </summary>
        [Theory]
        [InlineData(Containers, "Ssh")]
        [InlineData("Octopus.KubernetesDeployService", null)]
        [InlineData("Octopus.KubernetesDeployIngress", "Ssh")]
        [InlineData("Octopus.KubernetesDeployConfigMap", "Ssh")]
        [InlineData("Octopus.KubernetesDeploySecret", "Ssh")]
        [InlineData("Octopus.KubernetesRunScript", "Ssh")]
        [InlineData("Octopus.HelmChartUpgrade", "Ssh")]
        public void DeployStepsRefuseATargetThatIsNotKubernetes(string actionType, string targetType)
        {
            var e = Assert.Throws<KnownDeploymentFailureException>(() => Execute(actionType, ContainersStep(), targetType));
            // cluster-a is the machine name that Context supplies.
            Assert.Equal("The machine cluster-a will not be deployed to because it is not an Kubernetes Cluster target.", e.Message);
        }

        [Fact]
        public void AnIngressCertificateWithoutAPrivateKeyStopsTheStep()
        {
            // Assert.Throws requires exactly Exception, not a subtype; the certificate has a name
            // but no CertificatePem or PrivateKey.
            var e = Assert.Throws<Exception>(() => Execute("Octopus.KubernetesDeployIngress", Step((K + "IngressName", "shop"),
                (K + "IngressTlsCertificates", new[] { new { CertificateVariableName = "Shop" } }), ("Shop", "Certificates-1"), ("Shop.Name", "Shop certificate"))));
            // The message names the certificate by its Shop.Name value, not by its variable name.
            Assert.Equal("Certificate 'Shop certificate' does not have a private-key. Certificates used for ingress TLS must have a private-key.", e.Message);
        }

        /// <summary>
        /// Each row holds an action type, the step variables and the messages expected, in the
        /// order they are reported.
        /// </summary>
        public static IEnumerable<object[]> InvalidSteps()
        {
            // Wording shared by several name rules.
            const string names = "must consist of lower case alphanumeric characters";
            // Proxy_1 breaks the name rule and 70000 is above 65535; both failures are reported
            // against the Containers field.
            yield return new object[] { Containers, ContainersStep((K + "Containers", new object[] { new { Name = "Proxy_1" }, new { Name = "web", Ports = new[] { new { key = "http", value = "70000" } } } })),
                new[] { $"{K}Containers: The deployment containers must all have names, and {names} or '-', and must start and end with an alphanumeric character.", $"{K}Containers: The deployment container ports must be numbers between 1 and 65535." } };
            // A space makes the service name invalid.
            yield return new object[] { Containers, FeaturesStep((K + "ServiceName", "Web Svc")),
                new[] { $"{K}ServiceName: The service resource name {names}, '-' or '.', and must start and end with an alphanumeric character." } };
            // Built from Step with only the service feature enabled, so the annotation key with a
            // space is the only fault.
            yield return new object[] { Containers, Step(("Octopus.Action.EnabledFeatures", "Octopus.Features.KubernetesService"), (K + "ServiceName", "web"), (K + "ServicePorts", TwoServicePorts),
                    (K + "LoadBalancerAnnotations", new[] { new { key = "bad key", value = "x" } })),
                new[] { $"{K}LoadBalancerAnnotations: Service annotation names must consist of alphanumeric characters, '-', '_' or '.', and must start and end with an alphanumeric character" } };
            // Near is not one of the allowed operators.
            yield return new object[] { Containers, ContainersStep((K + "PodAntiAffinity", new[] { new { Type = "Required", TopologyKey = "zone", InMatch = new[] { new { Key = "app", Value = "Near", Option = "web" } } } })),
                new[] { $"{K}PodAntiAffinity: The required pod anti-affinity operators must be set to In, NotIn, Exists, DoesNotExist." } };
            // A volume with no Name is reported against the Containers field, not against
            // CombinedVolumes.
            yield return new object[] { Containers, ContainersStep((K + "CombinedVolumes", new[] { new { Type = "EmptyDir" } })),
                new[] { $"{K}Containers: All container volume names {names} or '-', and must start and end with an alphanumeric character." } };
            // Valid row: a config map volume linked to the step's own config map, which
            // FeaturesStep enables, so no failures are expected.
            yield return new object[] { Containers, FeaturesStep((K + "CombinedVolumes", new[] { new { Name = "settings", Type = "ConfigMap", ReferenceNameType = "LinkedResource" } })), new string[0] };
            // An empty step gets both the name and the port failure.
            yield return new object[] { "Octopus.KubernetesDeployService", Step(),
                new[] { $"{K}ServiceName: The service resource name {names}, '-' or '.', and must start and end with an alphanumeric character.", $"{K}ServicePorts: There must be at least one service port exposed." } };
            // Port 0 and the name Metrics_Port each give their own message.
            yield return new object[] { "Octopus.KubernetesDeployService", Step((K + "ServiceName", "shop"), (K + "ServicePorts", new[] { new { name = "http", port = "0" }, new { name = "Metrics_Port", port = "9090" } })),
                new[] { $"{K}ServicePorts: The service ports must all be numbers between 1 and 65535.", $"{K}ServicePorts: The service ports must have names that consist of lower case alphanumeric characters or '-', and must start and end with an alphanumeric character." } };
            // Five messages from one step: the name, default port 0, the path api without a
            // leading slash, port 99999 and service name Shop_Api.
            yield return new object[] { "Octopus.KubernetesDeployIngress", Step((K + "IngressName", "Shop!"), (K + "DefaultRulePort", "0"), (K + "DefaultRuleServiceName", "shop"),
                    (K + "IngressRules", new[] { new { host = "shop.example.com", http = new { paths = new[] { new { key = "api", value = "99999", option = "Shop_Api" } } } } })),
                new[] { $"{K}IngressName: The ingress resource name {names}, '-' or '.', and must start and end with an alphanumeric character.", $"{K}DefaultRulePort: The ingress default service port must be an integer between 1 and 65535, or a port name.",
                    $"{K}IngressRules: The ingress paths must be empty, or start with a '/'.", $"{K}IngressRules: The ingress service ports must all be an integer between 1 and 65535, or a port name.",
                    $"{K}IngressRules: The ingress service name {names}, '-' or '.', and must start and end with an alphanumeric character." } };
            // A path with no port value and no service option fails both checks.
            yield return new object[] { "Octopus.KubernetesDeployIngress", Step((K + "IngressName", "shop"), (K + "DefaultRulePort", "80"), (K + "DefaultRuleServiceName", "shop"),
                    (K + "IngressRules", new[] { new { host = "shop.example.com", http = new { paths = new[] { new { key = "/" } } } } })),
                new[] { $"{K}IngressRules: The ingress service ports must all be an integer between 1 and 65535, or a port name.", $"{K}IngressRules: The ingress service name {names}, '-' or '.', and must start and end with an alphanumeric character." } };
            // Raw YAML without metadata.name; apart from the first, these messages carry no field
            // prefix.
            yield return new object[] { "Octopus.KubernetesDeployRawYaml", Step((K + "CustomResourceYaml", "kind: ConfigMap\nmetadata:\n  labels:\n    a: b\n")),
                new[] { $"{K}CustomResourceYaml: All custom resources must have a kind and metadata.name field.", "Deployment resource definition was empty", "ConfigMap name is required",
                    "Service resource definition was empty", "Ingress resource definition was empty" } };
            // A package source with no file name is refused.
            yield return new object[] { "Octopus.KubernetesDeployRawYaml", Step(("Octopus.Action.Script.ScriptSource", "Package")),
                new[] { $"{K}CustomResourceYamlFileName: A filename must be specified when deploying resources from a package." } };
        }

        [Theory]
        [MemberData(nameof(InvalidSteps))]
        public void ValidationReportsEachMistakeAgainstItsField(string actionType, Dictionary<string, string> step, string[] failures)
        {
            // Assert.Equal on the arrays checks order and count as well as text.
            Assert.Equal(failures, Validate(actionType, step));
        }
    }
}
