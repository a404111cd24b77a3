// Stand-in of the server core: tenants, tag sets and canonical tag names.
using System;
using System.Collections.Generic;
using Nevermore.Contracts;
using Nevermore.Mapping;
using Newtonsoft.Json;
using Octopus.Core.Model.Attachments;

namespace Octopus.Core.Model.Tenants
{
    public class Tenant : IDocument, INamed, IHaveSpace, IHaveAttachments
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SpaceId { get; set; }
        /// <summary>The connected projects, the keys of ProjectEnvironments (a copy: changing it changes nothing).</summary>
        [JsonIgnore]
        public ReferenceCollection ProjectIds => new ReferenceCollection(ProjectEnvironments.Keys);

        /// <summary>For each connected project, the environments the tenant is deployed to.</summary>
        public IDictionary<string, ReferenceCollection> ProjectEnvironments { get; set; } = new Dictionary<string, ReferenceCollection>();
        public ReferenceCollection TenantTags { get; } = new ReferenceCollection();
        public string LogoAttachmentKey { get; set; }
        public string LogoAttachmentMimeType { get; set; }

        [JsonIgnore]
        public IEnumerable<AttachmentReference> AttachmentReferences => Logo.References(LogoAttachmentKey);
    }

    public class TenantMap : DocumentMap<Tenant>
    {
    }
}

namespace Octopus.Core.Model.TagSets
{
    public class TagSet : IDocument, INamed, IHaveSpace
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SpaceId { get; set; }
        public List<Tag> Tags { get; set; } = new List<Tag>();
    }

    /// <summary>A tag; its id is its canonical name, "&lt;tag set&gt;/&lt;tag name&gt;".</summary>
    public class Tag : IId
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>A tag named by its tag set and its own name, formatted "&lt;tag set&gt;/&lt;tag name&gt;".</summary>
    public class CanonicalTagName
    {
        const char Separator = '/';

        CanonicalTagName(string tagSetName, string tagName)
        {
            TagSetName = tagSetName;
            TagName = tagName;
        }

        public string TagSetName { get; }
        public string TagName { get; }
        public string FormattedName => TagSetName + Separator + TagName;

        public static CanonicalTagName FromParts(string tagSetName, string tagName)
        {
            return new CanonicalTagName(tagSetName, tagName);
        }

        public static CanonicalTagName FromFormattedName(string formattedName)
        {
            var separator = formattedName.IndexOf(Separator);
            if (separator == -1)
                throw new FormatException("The tag name '" + formattedName + "' is not of the form <tag set>/<tag name>");
            return new CanonicalTagName(formattedName.Substring(0, separator), formattedName.Substring(separator + 1));
        }

        public override string ToString()
        {
            return FormattedName;
        }
    }

    public class TagSetMap : DocumentMap<TagSet>
    {
    }
}
