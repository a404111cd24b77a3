/*
 * Deploys a Kubernetes ingress built from step variables. Execute first rejects any target that is
 * not Kubernetes. It then builds an Ingress from the name, annotations, rules, TLS entries,
 * default port, default service name and labels, and derives one TLS secret for each distinct
 * certificate variable the ingress references. RunCommand assembles a Calamari run-script command
 * that carries the PowerShell and Bash deployment scripts and enables variable substitution in
 * .yml files. It attaches the ingress as YAML, adds the secrets file and executes the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Extensibility.Actions.ActionHandlers;
using Octopus.Extensibility.Actions.CommandBuilders;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Extensibility.Actions;
using Octopus.Kubernetes.Resources;
using Octopus.Kubernetes.Resources.Ingress;
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.ActionHandler
{
    // ReSharper disable once UnusedMember.Global
    public class KubernetesDeployIngressActionHandler : KubernetesBaseActionHandler, IActionHandler
    {
        public string Id => "Octopus.KubernetesDeployIngress";
        public string Name => "Deploy Kubernetes ingress resource";
        public string Description => "Deploys an ingress resource to a Kubernetes cluster";
        public bool ShowInStepTemplatePickerUI => true;
        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;
        public bool CanRunOnDeploymentTarget => false;

        public IActionHandlerResult Execute(IActionHanderContext context)
        {
            // SelectValueOr falls back to false when no target type is known, so a missing type
            // fails the same way as a non-Kubernetes one.
            if (context.DeploymentTargetType.SelectValueOr(d => DeploymentTargetType.Kubernetes
                                                          .Equals(d), false) == false)
            {
                throw new KnownDeploymentFailureException(
                    "The machine " + context.DeploymentTargetName.SomeOr("<unknown>") +
                    " will not be deployed to because it is not an " + DeploymentTargetType.Kubernetes.Name + " target.");
            }

            var ingress = Ingress.BuildIngress(
                ingressName: context.Variables.Get("Octopus.Action.KubernetesContainers.IngressName"),
                ingressAnnotations: context.Variables.Get("Octopus.Action.KubernetesContainers.IngressAnnotations"),
                ingressRules: context.Variables.Get("Octopus.Action.KubernetesContainers.IngressRules"),
                ingressTls: context.Variables.Get("Octopus.Action.KubernetesContainers.IngressTlsCertificates"),
                defaultPort: context.Variables.Get("Octopus.Action.KubernetesContainers.DefaultRulePort"),
                defaultServiceName: context.Variables.Get("Octopus.Action.KubernetesContainers.DefaultRuleServiceName"),
                labels: GetLabels(context));
            // The secrets are read from the ingress just built, so this call must follow
            // BuildIngress; the sequence stays lazy until ToList on the next line turns it into a
            // finished collection for RunCommand.
            var secrets = BuildIngressTlsCertificateSecrets(context, ingress);
            return RunCommand(context, ingress, secrets.ToList());
        }

        /// <summary>
        /// Returns one secret for each distinct, non-blank certificate variable name across the
        /// ingress TLS entries. Example: TLS entries naming Cert-A, Cert-A and a blank name give a
        /// single secret for Cert-A. A null ingress, a null TLS list or no named certificates gives
        /// an empty sequence.
        /// </summary>
        public static IEnumerable<Secret> BuildIngressTlsCertificateSecrets(IActionHanderContext context, Ingress ingress)
        {
            var certificateVariableNames = ingress?.TlsCertificates?
                .Where(tls=> !string.IsNullOrWhiteSpace(tls.CertificateVariableName))
                .Select(tls=>tls.CertificateVariableName)
                .Distinct()
                .ToList();

            if (certificateVariableNames == null || !certificateVariableNames.Any())
            {
                return Enumerable.Empty<Secret>();
            }

            // Select is deferred, so each Secret.BuildTlsCertificateSecret call runs only when the
            // caller enumerates the result.
            return certificateVariableNames
                .Select(certificateVariableName => Secret.BuildTlsCertificateSecret(certificateVariableName, context.Variables));
        }
        
        IActionHandlerResult RunCommand(IActionHanderContext context, Ingress ingress, ICollection<Secret> secrets)
        {
            var commandBuilder = context.RunCalamariCommand(GetCalamariFlavour(context), KnownCalamariCommands.RunScript)
                .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.PowerShell), LoadScript("KubernetesDeployment.ps1"))
                .WithVariable(KnownVariables.Action.Script.ScriptBodyBySyntax(ScriptSyntax.Bash), LoadScript("KubernetesDeployment.sh"))
                .WithVariable(KnownVariables.Action.SubstituteInFiles.Enabled, true)
                .WithVariable(KnownVariables.Action.SubstituteInFiles.Targets, "**/*.yml")
                .WithKubernetesTools(context)
                .WithKubernetesArguments(context);
            
            // With a null ingress no ingress file is attached, but the secrets file is still built
            // and the command still executes.
            if (ingress != null)
            {
                // The ingress is serialized to YAML and attached under IngressFileName without a
                // byte-order mark.
                commandBuilder.WithDataFileNoBom(GenerateSerializer(omitNullsAndEmptyCollections: false).Serialize(ingress), IngressFileName);
            }
            
            BuildSecretsFile(secrets, commandBuilder);
            
            return commandBuilder.Execute();
        }
    }
}
