// Stand-in of the server core: the shared model contracts (namespace Octopus.Core.Model) and the list of document maps.
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore.Contracts;
using Nevermore.Mapping;
using Newtonsoft.Json;
using Octopus.Core.Model.Attachments;

namespace Octopus.Core.Model
{
    public interface INamed
    {
        string Name { get; }
    }

    public interface IHaveSpace
    {
        string SpaceId { get; set; }
    }

    /// <summary>Documents that keep their source id on import (singleton configuration documents).</summary>
    public interface IHaveCustomId
    {
    }

    public interface IHaveAttachments
    {
        IEnumerable<AttachmentReference> AttachmentReferences { get; }
    }

    /// <summary>A space-aware document with this attribute may have no space (it then belongs to the system).</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class CanBeInSystemPartitionAttribute : Attribute
    {
        public static bool IsDefinedFor<T>()
        {
            return typeof(T).IsDefined(typeof(CanBeInSystemPartitionAttribute), true);
        }
    }

    /// <summary>Members with this attribute are left out of exported files.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ExportSkippedAttribute : Attribute
    {
    }

    public static class DefaultIdentifiers
    {
        public const string DefaultSpaceId = "Spaces-1";
    }

    public static class DocumentExtensions
    {
        /// <summary>Sets the document's Id in place and returns the same instance.</summary>
        public static T WithId<T>(this T document, string id) where T : class, IId
        {
            document.GetType().GetProperty(nameof(IId.Id)).SetValue(document, id);
            return document;
        }
    }

    /// <summary>
    /// Deployment process and variable set ids are built from their owner's id:
    /// "deploymentprocess-Projects-1", snapshots "deploymentprocess-Projects-1-snapshot-2".
    /// </summary>
    public static class IdManipulation
    {
        public const string DeploymentProcessIdPrefix = "deploymentprocess-";
        public const string VariableSetIdPrefix = "variableset-";
        public const string SnapshotMarker = "-snapshot-";

        public static string OwnerFromDeploymentProcessId(string deploymentProcessId)
        {
            return OwnerFrom(deploymentProcessId, DeploymentProcessIdPrefix);
        }

        public static string OwnerFromVariableSetId(string variableSetId)
        {
            return OwnerFrom(variableSetId, VariableSetIdPrefix);
        }

        static string OwnerFrom(string id, string prefix)
        {
            if (id == null || !id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return null;
            var owner = id.Substring(prefix.Length);
            var snapshot = owner.IndexOf(SnapshotMarker, StringComparison.OrdinalIgnoreCase);
            return snapshot == -1 ? owner : owner.Substring(0, snapshot);
        }
    }

    public class PropertiesDictionary : Dictionary<string, PropertyValue>
    {
    }

    public class PropertyValue
    {
        public PropertyValue(string value) : this(value, false)
        {
        }

        [JsonConstructor]
        public PropertyValue(string value, bool isSensitive)
        {
            Value = value;
            IsSensitive = isSensitive;
        }

        public string Value { get; }
        public bool IsSensitive { get; }

        [JsonIgnore]
        public bool HasValue => Value != null;

        public PropertyValue Clone()
        {
            return new PropertyValue(Value, IsSensitive);
        }

        public override string ToString()
        {
            return IsSensitive ? "********" : Value;
        }
    }

    public class ScriptSyntaxMeta
    {
        public static readonly ScriptSyntaxMeta PowerShell = new ScriptSyntaxMeta("PowerShell", "ps1");
        public static readonly ScriptSyntaxMeta CSharp = new ScriptSyntaxMeta("CSharp", "csx");
        public static readonly ScriptSyntaxMeta Bash = new ScriptSyntaxMeta("Bash", "sh");
        public static readonly ScriptSyntaxMeta FSharp = new ScriptSyntaxMeta("FSharp", "fsx");
        public static readonly ScriptSyntaxMeta Python = new ScriptSyntaxMeta("Python", "py");
        static readonly ScriptSyntaxMeta[] All = { PowerShell, CSharp, Bash, FSharp, Python };

        ScriptSyntaxMeta(string name, string extension)
        {
            Name = name;
            Extension = extension;
        }

        public string Name { get; }
        public string Extension { get; }

        public static ScriptSyntaxMeta FromName(string name)
        {
            return All.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                   ?? throw new ArgumentException("Unknown script syntax '" + name + "'");
        }
    }

    public class Interruption : IId
    {
        public string Id { get; set; }
    }

    public class Certificate : IDocument, INamed, IHaveSpace
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SpaceId { get; set; }
        public ReferenceCollection EnvironmentIds { get; } = new ReferenceCollection();
        public ReferenceCollection TenantIds { get; } = new ReferenceCollection();
        public ReferenceCollection TenantTags { get; } = new ReferenceCollection();
    }

    public class InterruptionMap : DocumentMap<Interruption>
    {
    }

    public class CertificateMap : DocumentMap<Certificate>
    {
    }

    /// <summary>The map of every document type of this assembly, for opening the store.</summary>
    public static class DocumentMaps
    {
        public static IEnumerable<DocumentMap> All()
        {
            return typeof(DocumentMaps).Assembly.GetTypes()
                .Where(t => typeof(DocumentMap).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .Select(t => (DocumentMap)Activator.CreateInstance(t))
                .ToList();
        }
    }

    static class Logo
    {
        /// <summary>The logo as the document's only attachment, or none when it has no logo.</summary>
        public static IEnumerable<AttachmentReference> References(string logoAttachmentKey)
        {
            return logoAttachmentKey == null ? new AttachmentReference[0] : new[] { new AttachmentReference { Key = logoAttachmentKey } };
        }
    }
}
