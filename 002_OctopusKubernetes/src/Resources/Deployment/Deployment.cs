/*
 * Builds a Kubernetes Deployment model from step settings held as strings, many of them JSON
 * arrays, and shapes it for YAML output through YamlDotNet attributes. BuildDeployment
 * deserializes those arrays into the nested spec types. The resulting object is handed to Map with
 * a lambda that gives null when the whole deployment reports no values. Most getters pass stored
 * strings through trimming helpers and return a sub-object only when its own HasValues is true, so
 * empty branches read as null. The *Valid properties are marked YamlIgnore, so the validation
 * flags stay out of the emitted document. PopulateContainersFromPackages is a later step that
 * rewrites container images and names from package variables and adds image pull secrets.
 */
namespace Octopus.Kubernetes.Resources.Deployment
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using Octopus.CoreUtilities.Extensions;
    using Octopus.Extensibility.Actions.Variables;
    using TypeConverters;
    using YamlDotNet.Core;
    using YamlDotNet.Serialization;
    using Action = Octopus.Extensibility.Actions.KnownVariables.Action;

    public class Deployment : IHasValue
    {
        /// <summary>
        /// Used only for the three affinity lists. With MissingMemberHandling.Ignore, JSON
        /// properties that PodAffinityUi does not declare are skipped rather than raising a
        /// serialization error.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings
        {
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        private ObjectMeta metadata;

        public string ApiVersion { get; set; } = "apps/v1beta2";
        public string Kind => "Deployment";

        public ObjectMeta Metadata
        {
            // Empty metadata is hidden by returning null. Deployment.HasValues reads this
            // property, so metadata without values does not count toward it.
            get => metadata?.HasValues() == true ? metadata : null;
            set => metadata = value;
        }

        public DeploymentSpec Spec { get; set; }

        /// <summary>
        /// Every argument is raw setting text. The annotations, containers, volumes, sysctls and
        /// affinity arguments must be JSON arrays, reached through GetJsonArray. For annotations,
        /// duplicate keys make ToDictionary throw an ArgumentException. The same labels dictionary
        /// is shared by the deployment metadata and the pod template metadata.
        /// </summary>
        public static Deployment BuildDeployment(string deploymentName,
            string replicas,
            string paused,
            string progressDeadlineSeconds,
            string terminationGracePeriodSeconds,
            string deploymentStyle,
            string maxSurge,
            string maxUnavailable,
            string containers,
            string volumes,
            string fsGroup,
            string runAsGroup,
            string runAsUser,
            string runAsNonRoot,
            string seLinuxLevel,
            string seLinuxRole,
            string seLinuxType,
            string seLinuxUser,
            string supplementalGroups,
            string sysctls,
            string deploymentAnnotations,
            string podAnnotations,
            string podAffinity,
            string podAntiAffinity,
            string nodeAffinity,
            Dictionary<string, string> labels = null,
            Dictionary<string, string> matchLabels = null)
        {
            // Strategy.Type matches deploymentStyle exactly and is case-sensitive. "Recreate"
            // yields "Recreate", but "recreate" or any other text yields null. A RollingUpdate
            // block with maxSurge and maxUnavailable is built only for the exact value
            // "RollingUpdate", so those two arguments are ignored under Recreate.
            return new Deployment
            {
                Metadata = new ObjectMeta
                {
                    Name = deploymentName,
                    Labels = labels,
                    Annotations = JsonConvert.DeserializeObject<IEnumerable<KeyValueOption>>(
                                          deploymentAnnotations.GetJsonArray())
                                      .ToDictionary(k => k.Key, v => v.Value)
                                      .Map(dict => new StringDictionary(dict))
                },
                Spec = new DeploymentSpec
                {
                    Replicas = replicas,
                    Paused = paused,
                    ProgressDeadlineSeconds = progressDeadlineSeconds,
                    Selector = new LabelSelector
                    {
                        MatchLabels = matchLabels
                    },
                    Strategy = new DeploymentStrategy
                    {
                        Type = new[] { "RollingUpdate", "Recreate" }.FirstOrDefault(style => style == deploymentStyle),
                        RollingUpdate = deploymentStyle == "RollingUpdate"
                            ? new RollingUpdateDeployment
                            {
                                MaxSurge = maxSurge,
                                MaxUnavailable = maxUnavailable
                            }
                            : null
                    },
                    Template = new PodTemplateSpec
                    {
                        Metadata = new ObjectMeta
                        {
                            Labels = labels,
                            Annotations = JsonConvert.DeserializeObject<IEnumerable<KeyValueOption>>(
                                                  podAnnotations.GetJsonArray())
                                              .ToDictionary(k => k.Key, v => v.Value)
                                              .Map(dict => new StringDictionary(dict))
                        },
                        Spec = new PodSpec
                        {
                            TerminationGracePeriodSeconds = terminationGracePeriodSeconds,
                            Containers = JsonConvert.DeserializeObject<List<Container>>(
                                containers.GetJsonArray()),
                            Volumes = JsonConvert.DeserializeObject<List<Volume>>(
                                                     volumes.GetJsonArray())
                                                 .Select(dv => dv.Type == "RawYaml" ? (object)dv.RawObject : dv)
                                                 .Where(dv => dv != null),
                            SecurityContext = new PodSecurityContext
                            {
                                FsGroup = fsGroup,
                                RunAsGroup = runAsGroup,
                                RunAsUser = runAsUser,
                                RunAsNonRoot = runAsNonRoot,
                                SeLinuxOptions = new SELinuxOptions
                                {
                                    Level = seLinuxLevel,
                                    Role = seLinuxRole,
                                    Type = seLinuxType,
                                    User = seLinuxUser
                                },
                                SupplementalGroupsList = supplementalGroups,
                                Sysctls = JsonConvert.DeserializeObject<List<Sysctl>>(
                                    sysctls.GetJsonArray())
                            },
                            Affinity = new Affinity
                            {
                                PodAffinityUi = JsonConvert.DeserializeObject<List<PodAffinityUi>>(
                                    podAffinity.GetJsonArray(), JsonSerializerSettings),
                                PodAntiAffinityUi = JsonConvert.DeserializeObject<List<PodAffinityUi>>(
                                    podAntiAffinity.GetJsonArray(), JsonSerializerSettings),
                                NodeAffinityUi = JsonConvert.DeserializeObject<List<PodAffinityUi>>(
                                    nodeAffinity.GetJsonArray(), JsonSerializerSettings)
                            }
                        }
                    }
                }
            }.Map(d => d.HasValues() ? d : null);
        }

        /// <summary>
        /// Works on the union of regular and init containers, which drops repeats as judged by
        /// Container equality. When Containers is null the list is empty and the loop does nothing.
        /// The containers are modified in place and this instance is returned so calls can be
        /// chained.
        /// </summary>
        public Deployment PopulateContainersFromPackages(IActionAndTargetScopedVariables variables)
        {
            var containers = (Spec
                                 ?.Template
                                 ?.Spec
                                 ?.Containers
                                 ?.Union((Spec
                                        ?.Template
                                        ?.Spec
                                        ?.InitContainers ?? Enumerable.Empty<Container>())) ?? Enumerable.Empty<Container>())
                             .ToList();

            // Feed variables are keyed by the container names as entered, so the pull secrets
            // are added before the names are rewritten below.
            AddImagePullSecrets(containers, variables);

            // Each image is looked up by the container name as entered, so the lookup must run
            // before that name is rewritten. Afterwards every match of NotNameCharsRegex in the
            // name becomes a hyphen.
            foreach (var container in containers)
            {
                container.Image = variables.Get(Action.Packages.Image(container.Name));

                container.Name = KubernetesUtils.NotNameCharsRegex.Replace(container.Name, "-");
            }

            return this;
        }

        /// <summary>
        /// Only containers with a non-empty feed username contribute their feed id, and ids are
        /// de-duplicated without regard to case. For example, "Feeds-1" and "feeds-1" produce one
        /// secret. The result replaces any existing ImagePullSecrets list, and it is an empty list
        /// rather than null when no container qualifies. Spec.Template.Spec is assigned to
        /// directly, so the pod spec must already exist.
        /// </summary>
        private void AddImagePullSecrets(IEnumerable<Container> containers, IActionAndTargetScopedVariables variables)
        {
            var allFeedIds = containers.Where(c => !string.IsNullOrEmpty(variables.Get(Action.Packages.FeedUserName(c.Name))))
                                       .Select(c => variables.Get(Action.Packages.FeedId(c.Name)))
                                       .Distinct(StringComparer.OrdinalIgnoreCase);

            Spec.Template.Spec.ImagePullSecrets = allFeedIds.Select(feedId => new LocalObjectReference
            {
                Name = KubernetesUtils.ConvertFeedIdToSecretName(feedId)
            }).ToList();
        }

        public bool HasValues()
        {
            // The deployment counts as having values if any one of five parts is non-null:
            // metadata, progress deadline, strategy, containers or volumes. Replicas, paused and
            // the selector alone do not count.
            return !(Metadata == null &&
                     Spec?.ProgressDeadlineSeconds == null &&
                     Spec?.Strategy == null &&
                     Spec?.Template?.Spec?.Containers == null &&
                     Spec?.Template?.Spec?.Volumes == null);
        }
    }

    /// <summary>
    /// Numeric fields are stored as strings so they can also hold variable expressions.
    /// ScalarStyle.Plain makes YamlDotNet write them unquoted, so a number stays a number in the
    /// YAML.
    /// </summary>
    public class DeploymentSpec
    {
        private string replicas;

        [YamlMember(ScalarStyle = ScalarStyle.Plain)]
        public string Replicas
        {
            get => replicas.GetTrimmedOrNullField();
            set => replicas = value;
        }

        [YamlIgnore]
        public bool ReplicasValid => Replicas.IsEmptyVariableOrNumber();

        public LabelSelector Selector { get; set; }

        public PodTemplateSpec Template { get; set; }

        private DeploymentStrategy strategy;

        public DeploymentStrategy Strategy
        {
            // Returns null unless the strategy has a type or a rolling update with values.
            get => strategy?.HasValues() == true ? strategy : null;
            set => strategy = value;
        }

        private string paused;

        [YamlMember(ScalarStyle = ScalarStyle.Plain)]
        public string Paused
        {
            get => paused.GetTrimmedOrNullField();
            set => paused = value;
        }

        private string minReadySeconds;

        [YamlMember(ScalarStyle = ScalarStyle.Plain)]
        public string MinReadySeconds
        {
            get => minReadySeconds.GetTrimmedOrNullField();
            set => minReadySeconds = value;
        }

        private string progressDeadlineSeconds;

        [YamlMember(ScalarStyle = ScalarStyle.Plain)]
        public string ProgressDeadlineSeconds
        {
            get => progressDeadlineSeconds.GetTrimmedOrNullField();
            set => progressDeadlineSeconds = value;
        }

        [YamlIgnore]
        public bool ProgressDeadlineSecondsValid => ProgressDeadlineSeconds.IsEmptyVariableOrNumber();

        private string revisionHistoryLimit;

        [YamlMember(ScalarStyle = ScalarStyle.Plain)]
        public string RevisionHistoryLimit
        {
            get => revisionHistoryLimit.GetTrimmedOrNullField();
            set => revisionHistoryLimit = value;
        }
    }

    public class DeploymentStrategy : IHasValue
    {
        private string type;

        public string Type
        {
            get => type.GetTrimmedOrNullField();
            set => type = value;
        }

        private RollingUpdateDeployment rollingUpdateDeployment;

        public RollingUpdateDeployment RollingUpdate
        {
            get => rollingUpdateDeployment?.HasValues() == true ? rollingUpdateDeployment : null;
            set => rollingUpdateDeployment = value;
        }

        public bool HasValues()
        {
            // Reads the backing field, not the RollingUpdate property, but the check is the same:
            // the field is non-null and reports values.
            return Type != null || rollingUpdateDeployment?.HasValues() == true;
        }
    }

    public class EmptyDirVolumeSource
    {
        private string medium;

        public string Medium
        {
            get => medium.GetTrimmedField();
            set => medium = value;
        }
    }

    /// <summary>
    /// Takes an environment variable from a config map key. Value is the config map name and Option
    /// is the key. Neither is written to YAML directly; both appear only inside ValueFrom.
    /// </summary>
    public class EnvFromSourceConfigMap : EnvVarBase
    {
        private string value;

        [YamlIgnore]
        public string Value
        {
            get => value.GetTrimmedField();
            set => this.value = value;
        }

        private string option;

        [YamlIgnore]
        public string Option
        {
            get => option.GetTrimmedField();
            set => option = value;
        }

        /// <summary>
        /// A new ConfigMapEnvSource is built on each read, so it always reflects the current Value
        /// and Option. Option becomes the key and Value becomes the name.
        /// </summary>
        public ConfigMapEnvSource ValueFrom => new ConfigMapEnvSource
        {
            ConfigMapKeyRef = new NameKey
            {
                Key = Option,
                Name = Value
            }
        };
    }

    /// <summary>
    /// The secret counterpart of EnvFromSourceConfigMap. Value names the secret and Option selects
    /// the key within it.
    /// </summary>
    public class EnvFromSourceSecret : EnvVarBase
    {
        private string value;

        [YamlIgnore]
        public string Value
        {
            get => value.GetTrimmedField();
            set => this.value = value;
        }

        private string option;

        [YamlIgnore]
        public string Option
        {
            get => option.GetTrimmedField();
            set => option = value;
        }

        /// <summary>
        /// A new SecretEnvSource is built on each read, with Option as the key and Value as the
        /// secret name.
        /// </summary>
        public SecretEnvSource ValueFrom => new SecretEnvSource
        {
            SecretKeyRef = new NameKey
            {
                Key = Option,
                Name = Value
            }
        };
    }

    public class EnvVar : EnvVarBase
    {
        /// <summary>
        /// Values are double-quoted so that text such as true or 8080 stays a string in YAML.
        /// Kubernetes requires environment variable values to be strings.
        /// </summary>
        [JsonProperty("value")]
        [YamlMember(ScalarStyle = ScalarStyle.DoubleQuoted)]
        public string Value { get; set; }
    }

    public class EnvVarBase
    {
        private string name;

        /// <summary>
        /// In the JSON settings the name arrives under "key", but it is written to YAML as the
        /// name, double-quoted.
        /// </summary>
        [JsonProperty("key")]
        [YamlMember(ScalarStyle = ScalarStyle.DoubleQuoted)]
        public string Name
        {
            get => name.GetTrimmedField();
            set => name = value;
        }
    }

    /// <summary>
    /// Exposes a pod field as an environment variable. Value holds the field path and is emitted
    /// only inside ValueFrom.
    /// </summary>
    public class EnvVarFromSourceFieldRef : EnvVarBase
    {
        private string value;

        [YamlIgnore]
        public string Value
        {
            get => value.GetTrimmedField();
            set => this.value = value;
        }

        public FieldRefEnvSource ValueFrom => new FieldRefEnvSource
        {
            FieldRef = new FieldRef
            {
                FieldPath = Value
            }
        };
    }

    public class ExecAction : IHasValue
    {
        private StringList command;

        public StringList Command
        {
            // The list is created on first read and kept, so callers can add commands without a
            // null check.
            get => command ?? (command = new StringList());
            set => command = value;
        }

        public bool HasValues()
        {
            return Command != null;
        }
    }

    public class FieldRef
    {
        public string FieldPath { get; set; }
    }

    public class FieldRefEnvSource
    {
        public FieldRef FieldRef { get; set; }
    }

    public class GitRepoVolumeSource
    {
        private string repository;

        public string Repository
        {
            get => repository.GetTrimmedField();
            set => repository = value;
        }

        private string revision;

        public string Revision
        {
            get => revision.GetTrimmedField();
            set => revision = value;
        }
    }

    public class Handler : IHasValue
    {
        private ExecAction exec;

        /// <summary>
        /// Each of the three action getters returns its action only when that action reports
        /// values. HasValues is true when at least one does.
        /// </summary>
        public ExecAction Exec
        {
            get => exec?.HasValues() == true ? exec : null;
            set => exec = value;
        }

        private HTTPGetAction httpGet;

        public HTTPGetAction HttpGet
        {
            get => httpGet?.HasValues() == true ? httpGet : null;
            set => httpGet = value;
        }

        private TCPSocketAction tcpSocket;

        public TCPSocketAction TcpSocket
        {
            get => tcpSocket?.HasValues() == true ? tcpSocket : null;
            set => tcpSocket = value;
        }

        public bool HasValues()
        {
            return Exec != null ||
                   HttpGet != null ||
                   TcpSocket != null;
        }
    }

    public class HostPathVolumeSource
    {
        private string type;

        /// <summary>
        /// Path is returned exactly as stored. Type goes through the trimming helper.
        /// </summary>
        public string Path { get; set; }

        public string Type
        {
            get => type.GetTrimmedOrNullField();
            set => type = value;
        }
    }

    public class HTTPGetAction : IHasValue
    {
        private string host;
        private string path;
        private string port;
        private string scheme;
        private IEnumerable<HTTPHeader> httpHeaders;

        public string Host
        {
            get => host.GetTrimmedOrNullField();
            set => host = value;
        }

        public string Path
        {
            get => path.GetTrimmedOrNullField();
            set => path = value;
        }

        [YamlIgnore]
        public bool PathValid => Path != null;

        [YamlMember(ScalarStyle = ScalarStyle.Plain)]
        public string Port
        {
            get => port.GetTrimmedOrNullField();
            set => port = value;
        }

        /// <summary>
        /// Port must be non-null. If it passes the unbounded empty-variable-or-number check, it
        /// must also pass the same check bounded to 1 to 65535. If it fails the unbounded check, it
        /// is accepted as it stands.
        /// </summary>
        [YamlIgnore]
        public bool PortValid => Port != null &&
                                 (!Port.IsEmptyVariableOrNumber() || Port.IsEmptyVariableOrNumber(1, 65535));

        public string Scheme
        {
            get => scheme.GetTrimmedOrNullField();
            set => scheme = value;
        }

        [YamlIgnore]
        public bool SchemeValid => Scheme.IsEmptyOrVariableOrFixedValue(new[] { "HTTP", "HTTPS" });

        public IEnumerable<HTTPHeader> HttpHeaders
        {
            get => httpHeaders.NullCollectionWithNull();
            set => httpHeaders = value;
        }

        public bool HasValues()
        {
            // Any single non-null part, including the headers, counts as a configured HTTP check.
            return Host != null
                   || Path != null
                   || Port != null
                   || Scheme != null
                   || HttpHeaders != null;
        }
    }

    public class HTTPHeader
    {
        private string name;

        /// <summary>
        /// Header names arrive under the JSON "key" property.
        /// </summary>
        [JsonProperty("key")]
        public string Name
        {
            get => name.GetTrimmedField();
            set => name = value;
        }

        private string value;

        public string Value
        {
            get => value.GetTrimmedField();
            set => this.value = value;
        }
    }

    public class KeyPath
    {
        private string key;

        public string Key
        {
            get => key.GetTrimmedField();
            set => key = value;
        }

        /// <summary>
        /// Path is read from the JSON property "Value", and it is not trimmed, unlike Key.
        /// </summary>
        [JsonProperty("Value")]
        public string Path { get; set; }
    }

    public class LabelSelector : IHasValue
    {
        private Dictionary<string, string> matchLabels;

        public Dictionary<string, string> MatchLabels
        {
            // Each read builds a new dictionary, so changes to the returned one do not reach the
            // stored labels. Null or empty keys are dropped and the others are trimmed. A
            // whitespace-only key therefore survives as "". Keys that collide after trimming, such
            // as "app" and "app ", make ToDictionary throw an ArgumentException.
            get => matchLabels?
                .Where(l => !string.IsNullOrEmpty(l.Key))
                .ToDictionary(l => l.Key.Trim(), l => l.Value);
            set => matchLabels = value;
        }

        private IEnumerable<LabelSelectorRequirement> matchExpressions;

        public IEnumerable<LabelSelectorRequirement> MatchExpressions
        {
            get => matchExpressions.NullCollectionWithNoValues();
            set => matchExpressions = value;
        }

        public bool HasValues()
        {
            return MatchLabels != null || MatchExpressions != null;
        }
    }

    public class LabelSelectorRequirement : IHasValue
    {
        private string operatorValue;
        private string key;
        private IEnumerable<string> values;

        public string Key
        {
            get => key.GetTrimmedOrNullField();
            set => key = value;
        }

        [YamlIgnore]
        public bool KeyValid
        {
            // The key is split on '/', and every section must be a variable or match
            // LabelKeyRegex. For example, "example.io/name" checks "example.io" and "name"
            // separately. A null key is invalid.
            get
            {
                var keySections = Key?.Split('/');
                return keySections?.All(a => a.IsVariableOrRegex(ResourceValidation.LabelKeyRegex)) == true;
            }
        }

        public string Operator
        {
            get => operatorValue.GetTrimmedOrNullField();
            set => operatorValue = value;
        }

        [YamlIgnore]
        public bool OperatorValid => Operator.IsVariableOrFixedOption(new[] { "In", "NotIn", "Exists", "DoesNotExist" });

        public StringList Values
        {
            // Exists and DoesNotExist take no values, so any entered values are suppressed for
            // those operators. For other operators the trimmed values are wrapped in a new
            // StringList.
            get => Operator == "Exists" || Operator == "DoesNotExist"
                ? null
                : values.NullTrimmedCollectionWithWhitespace()
                        ?.Map(v => new StringList(v));
            set => values = value;
        }

        [YamlIgnore]
        public bool ValuesValid => (Operator != "In" && Operator != "NotIn") || Values != null;

        public bool HasValues()
        {
            // Any one of values, operator or key marks the requirement as filled in. This includes
            // a requirement whose values are hidden by an Exists operator but which has an
            // operator.
            return Values != null || Operator != null || Key != null;
        }
    }

    public class Lifecycle : IHasValue
    {
        private Handler postStart;

        /// <summary>
        /// Each hook is exposed only when its handler has at least one action with values.
        /// </summary>
        public Handler PreStop
        {
            get => preStop?.HasValues() == true ? preStop : null;
            set => preStop = value;
        }

        private Handler preStop;

        public Handler PostStart
        {
            get => postStart?.HasValues() == true ? postStart : null;
            set => postStart = value;
        }

        public bool HasValues()
        {
            return PreStop != null || PostStart != null;
        }
    }

    public class LocalObjectReference
    {
        private string name;

        public string Name
        {
            get => name.GetTrimmedField();
            set => name = value;
        }
    }

    public class NameKey
    {
        private string name;

        public string Name
        {
            get => name.GetTrimmedField();
            set => name = value;
        }

        private string key;

        public string Key
        {
            get => key.GetTrimmedField();
            set => key = value;
        }
    }

    public class NodeAffinity : IHasValue
    {
        private IEnumerable<PreferredSchedulingTerm> preferredDuringSchedulingIgnoredDuringExecution;

        public IEnumerable<PreferredSchedulingTerm> PreferredDuringSchedulingIgnoredDuringExecution
        {
            get => preferredDuringSchedulingIgnoredDuringExecution.NullCollectionWithNoValues();
            set => preferredDuringSchedulingIgnoredDuringExecution = value;
        }

        private NodeSelector requiredDuringSchedulingIgnoredDuringExecution;

        public NodeSelector RequiredDuringSchedulingIgnoredDuringExecution
        {
            // A required selector is exposed only when it has values. The preferred terms pass
            // through NullCollectionWithNoValues.
            get => requiredDuringSchedulingIgnoredDuringExecution?.HasValues() == true
                ? requiredDuringSchedulingIgnoredDuringExecution
                : null;
            set => requiredDuringSchedulingIgnoredDuringExecution = value;
        }

        public bool HasValues()
        {
            return PreferredDuringSchedulingIgnoredDuringExecution != null ||
                   RequiredDuringSchedulingIgnoredDuringExecution?.HasValues() == true;
        }
    }

    public class NodeSelector : IHasValue
    {
        private IEnumerable<NodeSelectorTerm> nodeSelectorTerms;

        public IEnumerable<NodeSelectorTerm> NodeSelectorTerms
        {
            get => nodeSelectorTerms.NullCollectionWithNoValues();
            set => nodeSelectorTerms = value;
        }

        public bool HasValues()
        {
            return NodeSelectorTerms != null;
        }
    }

    public class NodeSelectorRequirement : IHasValue
    {
        private StringList values;
        private string key;

        public string Key
        {
            get => key.GetTrimmedOrNullField();
            set => key = value;
        }

        [YamlIgnore]
        public bool KeyValid
        {
            get
            {
                // Uses the same '/'-split rule as LabelSelectorRequirement.KeyValid: every section
                // must be a variable or match LabelKeyRegex.
                var keySections = Key?.Split('/');
                return keySections?.All(a => a.IsVariableOrRegex(ResourceValidation.LabelKeyRegex)) == true;
            }
        }

        private string operatorValue;

        public string Operator
        {
            get => operatorValue.GetTrimmedOrNullField();
            set => operatorValue = value;
        }

        [YamlIgnore]
        public bool OperatorValid => Operator.IsVariableOrFixedOption(new[] { "In", "NotIn", "Gt", "Lt", "Exists", "DoesNotExist" });

        public StringList Values
        {
            // As for label selector requirements, Exists and DoesNotExist take no values, so any
            // entered values are suppressed for those operators.
            get => Operator == "Exists" || Operator == "DoesNotExist"
                ? null
                : values.NullTrimmedCollectionWithWhitespace()
                        ?.Map(v => new StringList(v));
            set => values = value;
        }

        [YamlIgnore]
        public bool ValuesValid => (Operator != "In" && Operator != "NotIn" && Operator != "Gt" && Operator != "Lt") || Values != null;

        public bool HasValues()
        {
            // Any of values, operator or key is enough for the requirement to report values.
            return Values != null || Operator != null || Key != null;
        }
    }
}
