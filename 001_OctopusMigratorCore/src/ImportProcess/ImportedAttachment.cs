/*
 * Read-only holder for one attachment read from a backup: its bytes, its key and an optional space
 * id defaulting to null.
 */
namespace Octopus.Migrator.Core.ImportProcess
{
    public class ImportedAttachment
    {
        public byte[] Bytes { get; }
        public string Key { get; }

        public string SpaceId { get; }
        
        public ImportedAttachment(byte[] bytes, string key, string spaceId = null)
        {
            Bytes = bytes;
            Key = key;
            SpaceId = spaceId;
        }
    }
}
