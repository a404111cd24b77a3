// Stand-in of the server core: attachment references and the attachment store (files under a folder).
using System.IO;
using Octopus.Shared.Util;

namespace Octopus.Core.Model.Attachments
{
    public class AttachmentReference
    {
        public string Key { get; set; }
    }
}

namespace Octopus.Core.Model.Artifacts
{
    public interface IAttachmentStore
    {
        /// <summary>The attachment's content, or null when there is none under the key.</summary>
        Stream Get(string key);
        bool Exists(string key);
        ReplaceStatus Put(string key, Stream content);
    }

    /// <summary>Keeps each attachment as a file under the root folder, at the path its key names.</summary>
    public class AttachmentStore : IAttachmentStore
    {
        readonly string rootDirectory;
        readonly IOctopusFileSystem fileSystem = new OctopusPhysicalFileSystem();

        public AttachmentStore(string rootDirectory)
        {
            this.rootDirectory = rootDirectory;
        }

        public Stream Get(string key)
        {
            return Exists(key) ? File.OpenRead(PathFor(key)) : null;
        }

        public bool Exists(string key)
        {
            return File.Exists(PathFor(key));
        }

        public ReplaceStatus Put(string key, Stream content)
        {
            return fileSystem.Replace(PathFor(key), content);
        }

        string PathFor(string key)
        {
            return Path.Combine(rootDirectory, key);
        }
    }
}
