/*
 * Compares identity keys by space id and key, where the key is upper-cased on construction so its
 * matching ignores case while the space id's does not.
 */
using System;

namespace Octopus.Migrator.Core.ImportProcess
{
    public class IdentityKey : IEquatable<IdentityKey>
    {
        public IdentityKey(string spaceId, string key)
        {
            SpaceId = spaceId;
            // Null stays null; e.g. "Projects-1" is stored as "PROJECTS-1".
            Key = key?.ToUpperInvariant();
        }

        public string SpaceId { get; }

        public string Key { get; }

        public bool Equals(IdentityKey other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            return string.Equals(SpaceId, other.SpaceId) && string.Equals(Key, other.Key);
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Exact type check, so an instance of a subclass never equals a plain IdentityKey.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((IdentityKey) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplying by 397 before the XOR makes swapped pairs unlikely to hash alike; a
                // null part adds zero.
                return ((SpaceId != null ? SpaceId.GetHashCode() : 0) * 397) ^ (Key != null ? Key.GetHashCode() : 0);
            }
        }
    }
}
