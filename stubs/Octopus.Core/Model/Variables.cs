// Stand-in of the server core: variable sets, library variable sets, tenant variables and variables with their scopes.
using System.Collections.Generic;
using System.Linq;
using Nevermore.Contracts;
using Nevermore.Mapping;

namespace Octopus.Core.Model.Variables
{
    public class VariableSet : IId, IHaveSpace
    {
        public string Id { get; set; }
        public string SpaceId { get; set; }
        public string OwnerId { get; set; }
        public bool IsFrozen { get; set; }
        public int Version { get; set; }
        public VariableCollection Variables { get; set; } = new VariableCollection();
    }

    public class VariableCollection : List<VariableDeclaration>
    {
        /// <summary>Puts the new variable where the old one was (or at the end if the old one is not here).</summary>
        public void Replace(VariableDeclaration oldVariable, VariableDeclaration newVariable)
        {
            var index = IndexOf(oldVariable);
            if (index == -1)
                Add(newVariable);
            else
                this[index] = newVariable;
        }
    }

    public class LibraryVariableSet : IDocument, INamed, IHaveSpace
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SpaceId { get; set; }
        public string VariableSetId { get; set; }
    }

    /// <summary>A tenant's value for a variable template of a project (OwnerId) or library variable set.</summary>
    public class TenantVariable : IId, IHaveSpace
    {
        public string Id { get; set; }
        public string SpaceId { get; set; }
        public string TenantId { get; set; }
        public string EnvironmentId { get; set; }
        public string OwnerId { get; set; }
        public string VariableTemplateId { get; set; }
    }

    public enum VariableType
    {
        String,
        Sensitive,
        Certificate,
        AmazonWebServicesAccount,
        AzureAccount,
        WorkerPool
    }

    public class VariableDeclaration
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public VariableType Type { get; set; }
        public bool IsSensitive { get; set; }
        public ScopeSpecification Scope { get; set; } = new ScopeSpecification();

        public VariableDeclarationBuilder Builder()
        {
            return new VariableDeclarationBuilder(this);
        }
    }

    /// <summary>Builds a changed copy of a variable; scope entries left without values are dropped.</summary>
    public class VariableDeclarationBuilder
    {
        readonly VariableDeclaration original;
        string name;
        string value;

        public VariableDeclarationBuilder(VariableDeclaration original)
        {
            this.original = original;
            name = original.Name;
            value = original.Value;
            Scope = original.Scope == null ? null : new ScopeSpecification(original.Scope);
        }

        public ScopeSpecification Scope { get; }

        public VariableDeclarationBuilder SetName(string name)
        {
            this.name = name;
            return this;
        }

        public VariableDeclarationBuilder SetValue(string value)
        {
            this.value = value;
            return this;
        }

        public VariableDeclaration Build()
        {
            var scope = new ScopeSpecification();
            foreach (var entry in Scope ?? new ScopeSpecification())
            {
                if (entry.Value != null && entry.Value.Any())
                    scope[entry.Key] = entry.Value;
            }

            return new VariableDeclaration
            {
                Id = original.Id,
                Name = name,
                Value = value,
                Type = original.Type,
                IsSensitive = original.IsSensitive,
                Scope = scope
            };
        }
    }

    public enum ScopeField
    {
        Environment,
        Machine,
        Role,
        Action,
        Channel,
        Project,
        ProcessOwner,
        TenantTag
    }

    public class ScopeValue : ReferenceCollection
    {
        public ScopeValue()
        {
        }

        public ScopeValue(IEnumerable<string> values) : base(values)
        {
        }
    }

    /// <summary>A variable's scope; equal to another with the same fields holding the same values.</summary>
    public class ScopeSpecification : Dictionary<ScopeField, ScopeValue>
    {
        public ScopeSpecification()
        {
        }

        public ScopeSpecification(IDictionary<ScopeField, ScopeValue> scope) : base(scope.ToDictionary(e => e.Key, e => new ScopeValue(e.Value)))
        {
        }

        public override bool Equals(object obj)
        {
            return obj is ScopeSpecification other
                   && other.Count == Count
                   && this.All(e => other.TryGetValue(e.Key, out var values) && values.SetEquals(e.Value));
        }

        public override int GetHashCode()
        {
            return Count;
        }

        public override string ToString()
        {
            return string.Join("; ", this.Select(e => e.Key + ": " + e.Value));
        }
    }

    public static class VariableExtensions
    {
        /// <summary>Whether a variable of this type holds the id of another document.</summary>
        public static bool ReferencesOtherDocuments(this VariableType type)
        {
            return type == VariableType.Certificate || type == VariableType.AmazonWebServicesAccount || type == VariableType.AzureAccount || type == VariableType.WorkerPool;
        }

        public static ReferenceCollection ToReferenceCollection(this ScopeValue value)
        {
            return new ReferenceCollection(value);
        }
    }

    public class VariableSetMap : DocumentMap<VariableSet>
    {
        public VariableSetMap()
        {
            IdPrefix = "variableset";
        }
    }

    public class LibraryVariableSetMap : DocumentMap<LibraryVariableSet>
    {
    }

    public class TenantVariableMap : DocumentMap<TenantVariable>
    {
        public TenantVariableMap()
        {
            Column(x => x.TenantId);
        }
    }
}
