/*
 * Pairs an identity key with the id of its owner.
 */
namespace Octopus.Migrator.Core.ImportProcess
{
    public class KeyAndOwner
    {
        public IdentityKey Key { get; set; }
        public string OwnerId { get; set; }
    }
}
