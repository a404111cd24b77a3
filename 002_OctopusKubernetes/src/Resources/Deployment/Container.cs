/*
 * Models one container of a deployment, filled from JSON (Image reads the JSON field PackageId)
 * and written out as YAML. Most getters clean the stored value on read: they trim strings or
 * return null for blank, empty or valueless parts, while setters store input as given. Four
 * YamlIgnore environment lists are merged into the single Env property. InitContainer drives
 * IsInitContainer, which suppresses the readiness probe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.CoreUtilities.Extensions;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.Deployment
{
    public class Container
    {
        private string image;
        private IEnumerable<VolumeMount> volumeMount;
        private string name;
        private IEnumerable<string> command;
        private IEnumerable<string> args;
        private IEnumerable<ContainerPort> ports;
        private Probe livenessProbe;
        private Probe readinessProbe;
        private Lifecycle lifecycle;
        private ResourceRequirements resources;
        private SecurityContext securityContext;
        private string imagePullPolicy;
        private string tty;
        private string stdin;
        private string stdinOnce;

        public string Name
        {
            get => name.GetTrimmedOrNullField();
            set => name = value;
        }

        [JsonProperty("PackageId")]
        public string Image
        {
            get => image.GetTrimmedField();
            set => image = value;
        }

        public IEnumerable<ContainerPort> Ports
        {
            get => ports.NullCollectionWithNull();
            set => ports = value;
        }

        [YamlIgnore]
        public IEnumerable<EnvVar> EnvironmentVariables { get; set; }

        [YamlIgnore]
        public IEnumerable<EnvFromSourceSecret> SecretEnvironmentVariables { get; set; }

        [YamlIgnore]
        public IEnumerable<EnvFromSourceConfigMap> ConfigMapEnvironmentVariables { get; set; }

        [YamlIgnore]
        public IEnumerable<EnvVarFromSourceFieldRef> FieldRefEnvironmentVariables { get; set; }

        /// <summary>
        /// Merges plain, secret, config map and field-ref variables in that order as EnvVarBase,
        /// treating a null list as empty. Union drops entries that compare equal, entries with a
        /// blank Name are removed, and the result goes through NullEmptyCollection.
        /// </summary>
        public IEnumerable<EnvVarBase> Env
        {
            get => (EnvironmentVariables ?? Enumerable.Empty<EnvVarBase>())
                .Union(SecretEnvironmentVariables ?? Enumerable.Empty<EnvVarBase>())
                .Union(ConfigMapEnvironmentVariables ?? Enumerable.Empty<EnvVarBase>())
                .Union(FieldRefEnvironmentVariables ?? Enumerable.Empty<EnvVarBase>())
                .Where(envVar => !string.IsNullOrWhiteSpace(envVar.Name))
                .NullEmptyCollection();
        }

        [YamlIgnore]
        public string InitContainer { get; set; }

        /// <summary>
        /// Matches "True" case-insensitively, so "true" or "TRUE" count; null or any other text
        /// gives false.
        /// </summary>
        [YamlIgnore] public bool IsInitContainer => "True".Equals(InitContainer, StringComparison.CurrentCultureIgnoreCase);

        /// <summary>
        /// Requires a non-null Name (after GetTrimmedOrNullField) that matches
        /// ResourceValidation.NameRegex.
        /// </summary>
        [YamlIgnore]
        public bool NameValid => Name != null && ResourceValidation.NameRegex.IsMatch(Name);

        public IEnumerable<VolumeMount> VolumeMounts
        {
            get => volumeMount.NullCollectionWithNull();
            set => volumeMount = value;
        }

        public ResourceRequirements Resources
        {
            get
            {
                // A null or valueless ResourceRequirements reads back as null; SecurityContext and
                // Lifecycle below follow the same pattern.
                if (!(resources?.HasValues() ?? false))
                    return null;
                return resources;
            }
            set => resources = value;
        }

        public Probe LivenessProbe
        {
            get
            {
                // Uses the HasValues(true) overload, unlike the readiness probe. When that check
                // passes, Tee sets SuccessThreshold to "1" on every read, whatever value was set
                // before.
                if (!(livenessProbe?.HasValues(true) ?? false))
                    return null;
                return livenessProbe.Tee(p => p.SuccessThreshold = "1");
            }
            set => livenessProbe = value;
        }

        public Probe ReadinessProbe
        {
            get
            {
                // Init containers never return a readiness probe, even when one was set.
                if (IsInitContainer || !(readinessProbe?.HasValues() ?? false))
                    return null;
                return readinessProbe;
            }
            set => readinessProbe = value;
        }

        public IEnumerable<string> Args
        {
            // Blank entries are filtered out before NullEmptyCollection, and a null list stays
            // null through the ?. operator; Command is cleaned the same way.
            get => args?.Where(a => !string.IsNullOrWhiteSpace(a)).NullEmptyCollection();
            set => args = value;
        }

        public IEnumerable<string> Command
        {
            get => command?.Where(a => !string.IsNullOrWhiteSpace(a)).NullEmptyCollection();
            set => command = value;
        }

        public string ImagePullPolicy
        {
            get => imagePullPolicy.GetTrimmedOrNullField();
            set => imagePullPolicy = value;
        }

        public string WorkingDir { get; set; }

        /// <summary>
        /// Written double-quoted in YAML, so the value stays a quoted string; Stdin and StdinOnce
        /// do the same.
        /// </summary>
        [YamlMember(ScalarStyle = ScalarStyle.DoubleQuoted)]
        public string Tty
        {
            get => tty.GetTrimmedOrNullField();
            set => tty = value;
        }

        public string TerminationMessagePolicy { get; set; }

        public string TerminationMessagePath { get; set; }

        [YamlMember(ScalarStyle = ScalarStyle.DoubleQuoted)]
        public string Stdin
        {
            get => stdin.GetTrimmedOrNullField();
            set => stdin = value;
        }

        [YamlMember(ScalarStyle = ScalarStyle.DoubleQuoted)]
        public string StdinOnce
        {
            get => stdinOnce.GetTrimmedOrNullField();
            set => stdinOnce = value;
        }

        public SecurityContext SecurityContext
        {
            get
            {
                if (!(securityContext?.HasValues() ?? false))
                    return null;
                return securityContext;
            }
            set => securityContext = value;
        }

        public Lifecycle Lifecycle
        {
            get
            {
                if (!(lifecycle?.HasValues() ?? false))
                    return null;
                return lifecycle;
            }
            set => lifecycle = value;
        }
    }
}
