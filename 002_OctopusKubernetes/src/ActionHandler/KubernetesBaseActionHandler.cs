/*
 * Holds the helpers shared by the Kubernetes action handlers. It picks the Calamari flavour and
 * loads embedded scripts. It builds YAML serializers and turns resource models into one
 * multi-document YAML string. It computes the standard deployment labels and checks enabled
 * features. It attaches secrets, config map data and their file names to a Calamari command
 * builder as data files and variables. Each helper reads its input from the context or its
 * arguments, writes to the builder passed in, and keeps no state of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Extensibility.Actions;
using Octopus.Extensibility.Actions.ActionHandlers;
using Octopus.Extensibility.Actions.CommandBuilders;
using Octopus.Extensibility.Actions.Extensions.SafeParameterParsing;
using Octopus.Kubernetes.Resources;
using Octopus.Kubernetes.TypeConverters;
using Octopus.Extensibility.Actions.Calamari;
using Octopus.CoreUtilities.Extensions;
using Octopus.CoreUtilities;
using Octopus.Extensibility.Actions.Variables;
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.ActionHandler
{
    public class KubernetesBaseActionHandler
    {
        protected const string ServiceFileName = "service.yml";
        protected const string DeploymentFileName = "deployment.yml";
        protected const string IngressFileName = "ingress.yml";
        protected const string ConfigMapFileName = "configmap.yml";
        protected const string SecretFileName = "secret.yml";
        protected const string CustomResourceFileName = "customresource.yml";

        /// <summary>
        /// These characters are replaced with '-' in data file names: the platform's invalid file
        /// name characters plus space.
        /// </summary>
        static readonly HashSet<char> InvalidKubectlFileNameArgumentChars = new HashSet<char>(System.IO.Path.GetInvalidFileNameChars().Concat(new[] { ' ' }));

        /// <summary>
        /// These are the keys GetCustomResourceNames reads from each deserialized custom resource
        /// map.
        /// </summary>
        public const string KindField = "kind";
        public const string MetadataField = "metadata";
        public const string NameField = "name";

        protected CalamariFlavour GetCalamariFlavour(IActionHanderContext context)
        {
            // Both an Amazon Web Services account and an Azure service principal select the
            // CalamariAzure flavour. Every other account type, including none, gets plain
            // Calamari.
            if (context.Variables.Get(KnownVariables.Account.AccountType) == KnownVariableValues.Account.AccountType.AmazonWebServicesAccount ||
                context.Variables.Get(KnownVariables.Account.AccountType) == KnownVariableValues.Account.AccountType.AzureServicePrincipal)
            {
                return CalamariFlavour.CalamariAzure;
            }
            return CalamariFlavour.Calamari;
        }

        protected string LoadScript(string fileName)
        {
            // The assembly and namespace of KubernetesDeployContainersActionHandler decide where
            // scripts are looked up. A file "x.sh" resolves to "<that namespace>.Scripts.x.sh".
            var type = typeof(KubernetesDeployContainersActionHandler);
            try
            {
                var fullName = type.Namespace + ".Scripts." + fileName;
                using (var stream = type.Assembly.GetManifestResourceStream(fullName))
                using (var sr = new StreamReader(stream))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (ArgumentNullException e)
            {
                // GetManifestResourceStream returns null for a missing resource, and StreamReader
                // throws ArgumentNullException on a null stream. That exception is rethrown here
                // with the full resource name.
                throw new ArgumentNullException("This is most likely because the script " + type.Namespace + ".Scripts." + fileName + " does not exist", e);
            }
        }

        /// <summary>
        /// Each call builds a new serializer with camelCase member names and the dictionary and
        /// list converters. By default nulls and empty collections are left out, so unset
        /// properties and volume sources do not appear in the YAML.
        /// </summary>
        protected ISerializer GenerateSerializer(bool quoteAllString = false, bool omitNullsAndEmptyCollections = true)
        {
            var builder = new SerializerBuilder()
                .WithNamingConvention(new YamlDotNet.Serialization.NamingConventions.CamelCaseNamingConvention())
                .WithTypeConverter(new StringDictionaryConverter())
                .WithTypeConverter(new IntegerListConverter())
                .WithTypeConverter(new StringListConverter());
            if (quoteAllString)
            {
                builder = builder.WithTypeConverter(new QuoteAllStringsTypeConverter());
            }

            if (omitNullsAndEmptyCollections)
            {
                builder = builder.ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull | DefaultValuesHandling.OmitEmptyCollections);
            }

            return builder.Build();
        }


        protected virtual Dictionary<string, string> GetLabels(IActionHanderContext context)
        {
            // User labels come from a JSON variable. The fixed labels are then added with Add, so
            // a user label using one of these keys throws. Ids are lower-cased, and a blank tenant
            // id becomes "untenanted".
            return new Dictionary<string, string>(JsonConvert.DeserializeObject<Dictionary<string, string>>(context.Variables.Get("Octopus.Action.KubernetesContainers.DeploymentLabels").GetJsonObject())) {
                { "Octopus.Kubernetes.SelectionStrategyVersion", "SelectionStrategyVersion2" },
                {KnownVariables.Project.Id, context.Variables.Get(KnownVariables.Project.Id).ToLower() },
                {KnownVariables.Action.Id, context.Variables.Get(KnownVariables.Action.Id).ToLower() },
                {KnownVariables.Deployment.Id, context.Variables.Get(KnownVariables.Deployment.Id).ToLower() },
                {KnownVariables.Step.Id, context.Variables.Get(KnownVariables.Step.Id).ToLower() },
                {KnownVariables.Environment.Id, context.Variables.Get(KnownVariables.Environment.Id).ToLower() },
                {KnownVariables.Deployment.Tenant.Id, String.IsNullOrWhiteSpace(context.Variables.Get(KnownVariables.Deployment.Tenant.Id)) ? "untenanted" : context.Variables.Get(KnownVariables.Deployment.Tenant.Id).ToLower() },
            };
        }

        protected bool FeatureEnabled(IActionHanderContext context, string feature)
        {
            // The feature list is split on commas with no trimming. "A,B" matches "B", but "A, B"
            // yields " B" and does not match.
            return context.Variables.Get(KnownVariables.Action.EnabledFeatures, "").Split(new[] { ',' }).Contains(feature);
        }

        protected string BuildYaml(params object[] yamlFiles)
        {
            // Null models are dropped, and each remaining one is serialized with all strings
            // quoted. Two models give "---\n<a>\n---\n<b>\n". No models give "".
            return yamlFiles.Where(model => model != null)
                .Select(model => GenerateSerializer(true).Serialize(model))
                .Aggregate("", (current, result) => current + ("---\n" + result + "\n"));
        }

        protected void BuildSecretsFile(ICollection<Secret> secrets, IRunCalamariCommandBuilder commandBuilder)
        {
            // A null or empty collection adds nothing to the command.
            if (secrets == null || !secrets.Any())
                return;

            // The whole secret array is passed as BuildYaml's params array, so all secrets go into
            // one multi-document secret.yml.
            commandBuilder.WithDataFileNoBom(secrets.ToArray().Map(BuildYaml), SecretFileName);
            commandBuilder.WithVariable("Octopus.Action.KubernetesContainers.SecretNames", secrets.Select(secret => secret.Metadata.Name).ToArray().Map(arr => String.Join(",", arr)), false);

            // Each data value across all secrets gets the next index, in secret order and then
            // data order. Two secrets with 2 and 1 entries yield Secrets[0], [1] and [2], all
            // marked sensitive.
            secrets.SelectMany(secret => secret.Data)
                .Aggregate(0, (index, entry) =>
                {
                    commandBuilder.WithVariable($"Octopus.Kubernetes.Secrets[{index}]", entry.Value, sensitive: true);
                    return index + 1;
                });
        }

        /// <summary>
        /// Each secret key becomes its own data file, and a non-sensitive variable records that
        /// key's file name. Keys that sanitize to the same text, such as "a b" and "a-b", both give
        /// "a-b.secret".
        /// </summary>
        protected void BuildSecretDataFiles(IDictionary<string, string> secretData, IRunCalamariCommandBuilder commandBuilder)
        {
            foreach (var secretKey in secretData.Keys)
            {
                var fileName = GetSecretDataFileName(secretKey);
                commandBuilder.WithDataFileNoBom(secretData[secretKey], fileName);
                commandBuilder.WithVariable(
                    KubernetesSpecialVariables.Action.Kubernetes.SecretDataFileName(secretKey),
                    fileName,
                    sensitive: false);
            }
        }

        /// <summary>
        /// Works the same as the secret data files, with the ".config" extension.
        /// </summary>
        protected void BuildConfigMapDataFiles(IDictionary<string, string> configMapData, IRunCalamariCommandBuilder commandBuilder)
        {
            foreach (var configMapKey in configMapData.Keys)
            {
                var fileName = GetConfigMapDataFileName(configMapKey);
                commandBuilder.WithDataFileNoBom(configMapData[configMapKey], fileName);
                commandBuilder.WithVariable(
                    KubernetesSpecialVariables.Action.Kubernetes.ConfigMapDataFileName(configMapKey),
                    fileName,
                    sensitive: false);
            }
        }

        protected string GetCustomResourceNames(IEnumerable<IDictionary<object, object>> customResources)
        {
            // A null input gives null, while an empty sequence gives an empty string.
            if (customResources == null)
                return null;

            // Each resource contributes "name:kind", taken from metadata.name and kind. Duplicates
            // are dropped and the rest are comma-joined, so two "web" Deployments and one "web"
            // Service give "web:Deployment,web:Service".
            return customResources
                .Select(resource => $"{ (resource[MetadataField] as IDictionary<object, object>)[NameField] }:{ resource[KindField] }")
                .Distinct()
                .ToArray()
                .Map(arr => String.Join(",", arr));
        }

        static string GetSecretDataFileName(string key)
        {
            // Each invalid or space character becomes '-' before trimming. The key "app config/x"
            // becomes "app-config-x.secret".
            return new String(key.Select(d => InvalidKubectlFileNameArgumentChars.Contains(d) ? '-' : d).ToArray()).Trim() + ".secret";
        }

        static string GetConfigMapDataFileName(string key)
        {
            return new String(key.Select(d => InvalidKubectlFileNameArgumentChars.Contains(d) ? '-' : d).ToArray()).Trim() + ".config";
        }
    }
}
