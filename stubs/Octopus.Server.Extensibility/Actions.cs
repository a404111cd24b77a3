// Stand-in of the server's extension API: the known variable names, values and commands, and the deployment target type.
using System;

namespace Octopus.Extensibility.Actions
{
    public static class KnownVariables
    {
        public const string UseRawScript = "OctopusUseRawScript";

        public static class Account
        {
            public const string AccountType = "Octopus.Account.AccountType";
        }

        public static class Project
        {
            public const string Id = "Octopus.Project.Id";
        }

        public static class Step
        {
            public const string Id = "Octopus.Step.Id";
        }

        public static class Environment
        {
            public const string Id = "Octopus.Environment.Id";
        }

        public static class Deployment
        {
            public const string Id = "Octopus.Deployment.Id";

            public static class Tenant
            {
                public const string Id = "Octopus.Deployment.Tenant.Id";
            }
        }

        public static class Action
        {
            public const string Id = "Octopus.Action.Id";
            public const string EnabledFeatures = "Octopus.Action.EnabledFeatures";

            public static class Script
            {
                public const string ScriptSource = "Octopus.Action.Script.ScriptSource";
                public static string ScriptBodyBySyntax(ScriptSyntax syntax) => $"Octopus.Action.Script.ScriptBody[{syntax}]";
            }

            public static class SubstituteInFiles
            {
                public const string Enabled = "Octopus.Action.SubstituteInFiles.Enabled";
                public const string Targets = "Octopus.Action.SubstituteInFiles.TargetFiles";
            }

            public static class Packages
            {
                public static string FeedId(string key) => $"Octopus.Action.Package[{key}].FeedId";
                public static string FeedUserName(string key) => $"Octopus.Action.Package[{key}].Feed.Username";
                public static string FeedPassword(string key) => $"Octopus.Action.Package[{key}].Feed.Password";
                public static string Registry(string key) => $"Octopus.Action.Package[{key}].Registry";
                public static string Image(string key) => $"Octopus.Action.Package[{key}].Image";
            }
        }

        public static class Features
        {
            public const string KubernetesService = "Octopus.Features.KubernetesService";
            public const string KubernetesIngress = "Octopus.Features.KubernetesIngress";
            public const string KubernetesSecret = "Octopus.Features.KubernetesSecret";
            public const string KubernetesConfigMap = "Octopus.Features.KubernetesConfigMap";
            public const string KubernetesCustomResource = "Octopus.Features.KubernetesCustomResource";
        }

        public static class Certificate
        {
            public static string Name(string variableName) => $"{variableName}.Name";
            public static string CertificatePem(string variableName) => $"{variableName}.CertificatePem";
            public static string PrivateKey(string variableName) => $"{variableName}.PrivateKey";
        }

        public static class Actions
        {
            public static class KubernetesContainers
            {
                const string Prefix = "Octopus.Action.KubernetesContainers.";
                public const string ConfigMapName = Prefix + "ConfigMapName";
                public const string ConfigMapValues = Prefix + "ConfigMapValues";
                public const string Containers = Prefix + "Containers";
                public const string CustomResourceYaml = Prefix + "CustomResourceYaml";
                public const string DefaultRulePort = Prefix + "DefaultRulePort";
                public const string DefaultRuleServiceName = Prefix + "DefaultRuleServiceName";
                public const string DeploymentAnnotations = Prefix + "DeploymentAnnotations";
                public const string DeploymentLabels = Prefix + "DeploymentLabels";
                public const string DeploymentName = Prefix + "DeploymentName";
                public const string DeploymentStyle = Prefix + "DeploymentStyle";
                public const string IngressAnnotations = Prefix + "IngressAnnotations";
                public const string IngressName = Prefix + "IngressName";
                public const string IngressRules = Prefix + "IngressRules";
                public const string IngressTlsCertificates = Prefix + "IngressTlsCertificates";
                public const string LoadBalancerAnnotations = Prefix + "LoadBalancerAnnotations";
                public const string MaxSurge = Prefix + "MaxSurge";
                public const string MaxUnavailable = Prefix + "MaxUnavailable";
                public const string NodeAffinity = Prefix + "NodeAffinity";
                public const string PodAffinity = Prefix + "PodAffinity";
                public const string PodAnnotations = Prefix + "PodAnnotations";
                public const string PodAntiAffinity = Prefix + "PodAntiAffinity";
                public const string PodSecurityFsGroup = Prefix + "PodSecurityFsGroup";
                public const string PodSecurityRunAsGroup = Prefix + "PodSecurityRunAsGroup";
                public const string PodSecurityRunAsNonRoot = Prefix + "PodSecurityRunAsNonRoot";
                public const string PodSecurityRunAsUser = Prefix + "PodSecurityRunAsUser";
                public const string PodSecuritySeLinuxLevel = Prefix + "PodSecuritySeLinuxLevel";
                public const string PodSecuritySeLinuxRole = Prefix + "PodSecuritySeLinuxRole";
                public const string PodSecuritySeLinuxType = Prefix + "PodSecuritySeLinuxType";
                public const string PodSecuritySeLinuxUser = Prefix + "PodSecuritySeLinuxUser";
                public const string PodSecuritySupplementalGroups = Prefix + "PodSecuritySupplementalGroups";
                public const string PodSecuritySysctls = Prefix + "PodSecuritySysctls";
                public const string ProgressDeadlineSeconds = Prefix + "ProgressDeadlineSeconds";
                public const string Replicas = Prefix + "Replicas";
                public const string SecretName = Prefix + "SecretName";
                public const string SecretValues = Prefix + "SecretValues";
                public const string SelectorLabels = Prefix + "SelectorLabels";
                public const string ServiceClusterIp = Prefix + "ServiceClusterIp";
                public const string ServiceLoadBalancerIp = Prefix + "ServiceLoadBalancerIp";
                public const string ServiceName = Prefix + "ServiceName";
                public const string ServicePorts = Prefix + "ServicePorts";
                public const string ServiceType = Prefix + "ServiceType";
                public const string TerminationGracePeriodSeconds = Prefix + "TerminationGracePeriodSeconds";
            }
        }
    }

    public static class KnownVariableValues
    {
        public static class Account
        {
            public static class AccountType
            {
                public const string AmazonWebServicesAccount = "AmazonWebServicesAccount";
                public const string AzureServicePrincipal = "AzureServicePrincipal";
            }
        }

        public static class Action
        {
            public static class Script
            {
                public static class ScriptSource
                {
                    public const string Package = "Package";
                }
            }
        }
    }

    public static class KnownCalamariCommands
    {
        public const string RunScript = "run-script";
    }

    public enum ScriptSyntax
    {
        PowerShell,
        Bash
    }

    public class DeploymentTargetType
    {
        public static readonly DeploymentTargetType Kubernetes = new DeploymentTargetType("Kubernetes", "Kubernetes Cluster");

        public DeploymentTargetType(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }

        public override bool Equals(object obj) => obj is DeploymentTargetType other && other.Id == Id;
        public override int GetHashCode() => Id?.GetHashCode() ?? 0;
        public override string ToString() => Id;

        public static bool operator ==(DeploymentTargetType left, DeploymentTargetType right) => left?.Equals(right) ?? right is null;
        public static bool operator !=(DeploymentTargetType left, DeploymentTargetType right) => !(left == right);
    }

    public class KnownDeploymentFailureException : Exception
    {
        public KnownDeploymentFailureException(string message) : base(message)
        {
        }
    }
}
