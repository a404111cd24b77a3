/*
 * Models one pod volume from step settings. Type selects which Kubernetes volume source is
 * produced. Each source property returns an object only when Type matches its constant, so at most
 * one of them is non-null. Only Name and those source properties are serialized to YAML; every
 * other setting is [YamlIgnore] and reaches the output only through the source it feeds.
 * ReferenceNameType decides whether a config map or secret volume points at a fixed variable
 * expression or at the name typed in.
 */
using System;
using System.Collections.Generic;
using EnsureThat;
using Octopus.Kubernetes.TypeConverters;
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.Deployment
{
    internal class Volume
    {
        /// <summary>
        /// These are the values compared against Type to choose the volume source.
        /// </summary>
        public const string RawYamlVolumeType = "RawYaml";
        public const string HostPathVolumeType = "HostPath";
        public const string EmptyDirVolumeType = "EmptyDir";
        public const string PersistentVolumeClaimVolumeType = "PersistentVolumeClaim";
        public const string ConfigMapVolumeType = "ConfigMap";
        public const string SecretVolumeType = "Secret";
        public const string GitRepoVolumeType = "GitRepo";

        /// <summary>
        /// These are the values of ReferenceNameType. An unset type counts as CustomResource.
        /// </summary>
        public const string LinkedResource = "LinkedResource";
        public const string CustomResource = "CustomResource";

        string name;
        public string Name
        {
            get => name.GetTrimmedOrNullField();
            set => name = value;
        }

        [YamlIgnore]
        public bool NameValid => Name != null && ResourceValidation.NameRegex.IsMatch(Name);

        string referenceName;
        [YamlIgnore]
        public string ReferenceName
        {
            get
            {
                // A linked config map or secret volume returns a fixed #{...} variable expression
                // in place of the stored name. Other types ignore the reference type.
                if (ReferenceNameType == LinkedResource)
                {
                    if (Type == ConfigMapVolumeType)
                    {
                        return "#{Octopus.Action.KubernetesContainers.ComputedConfigMapName}";
                    }
                    if (Type == SecretVolumeType)
                    {
                        return "#{Octopus.Action.KubernetesContainers.ComputedSecretName}";
                    }
                }

                return referenceName.GetTrimmedField();
            }
            set => referenceName = value;
        }

        string referenceNameType;
        [YamlIgnore]
        public string ReferenceNameType
        {
            get => referenceNameType.GetTrimmedOrNullField() ?? CustomResource;
            set => referenceNameType = value;
        }

        [YamlIgnore]
        public string Type { get; set; }

        [YamlIgnore]
        public IEnumerable<KeyPath> Items { get; set; }

        [YamlIgnore]
        public string EmptyDirMedium { get; set; }

        [YamlIgnore]
        public string HostPathPath { get; set; }

        [YamlIgnore]
        public string HostPathType { get; set; }

        [YamlIgnore]
        public string Repository { get; set; }

        [YamlIgnore]
        public string Revision { get; set; }

        [YamlIgnore]
        public string RawYaml { get; set; }

        /// <summary>
        /// Parses RawYaml into a map and overwrites its "name" key with Name. Blank YAML gives
        /// null.
        /// </summary>
        [YamlIgnore]
        public Dictionary<string, object> RawObject
        {
            get
            {
                Ensure.That(Type == Volume.RawYamlVolumeType, "");

                if (string.IsNullOrWhiteSpace(RawYaml))
                    return null;

                try
                {
                    IDeserializer deserializer = new DeserializerBuilder().Build();
                    Dictionary<string, object> volume = deserializer.Deserialize<Dictionary<string, object>>(RawYaml);
                    volume["name"] = this.Name;
                    return volume;
                }
                catch (Exception e)
                {
                    // Any parse failure is rethrown with the raw YAML included in the message.
                    throw new Exception("An exception was thrown while parsing ther raw YAML volume configuration.\nPlease ensure that the YAML is valid.\nThe YAML is:\n" + RawYaml, e);
                }
            }
        }

        /// <summary>
        /// ConfigMap and Secret both take their name from ReferenceName, so a linked resource
        /// yields the computed-name expression.
        /// </summary>
        public ConfigMapVolumeSource ConfigMap
        {
            get
            {
                if (Type == Volume.ConfigMapVolumeType)
                {
                    return new ConfigMapVolumeSource
                    {
                        Name = ReferenceName,
                        Items = Items
                    };
                }

                return null;
            }
        }

        public SecretVolumeSource Secret
        {
            get
            {
                if (Type == Volume.SecretVolumeType)
                {
                    return new SecretVolumeSource
                    {
                        SecretName = ReferenceName,
                        Items = Items
                    };
                }

                return null;
            }
        }

        /// <summary>
        /// Only the claim name is set; no other claim field is mapped.
        /// </summary>
        public PersistentVolumeClaimVolumeSource PersistentVolumeClaim
        {
            get
            {
                if (Type == Volume.PersistentVolumeClaimVolumeType)
                {
                    return new PersistentVolumeClaimVolumeSource
                    {
                        ClaimName = ReferenceName,
                    };
                }

                return null;
            }
        }

        /// <summary>
        /// Medium is passed through unchecked; a null medium is left out by serializers that omit
        /// nulls.
        /// </summary>
        public EmptyDirVolumeSource EmptyDir
        {
            get
            {
                if (Type == Volume.EmptyDirVolumeType)
                {
                    return new EmptyDirVolumeSource
                    {
                        Medium = EmptyDirMedium,
                    };
                }

                return null;
            }
        }

        public HostPathVolumeSource HostPath
        {
            get
            {
                if (Type == Volume.HostPathVolumeType)
                {
                    return new HostPathVolumeSource
                    {
                        Path = HostPathPath,
                        Type = HostPathType
                    };
                }

                return null;
            }
        }

        public GitRepoVolumeSource GitRepo
        {
            get
            {
                if (Type == Volume.GitRepoVolumeType)
                {
                    return new GitRepoVolumeSource
                    {
                        Repository = Repository,
                        Revision = Revision
                    };
                }

                return null;
            }
        }
    }
}
