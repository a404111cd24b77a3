// Stand-in of the server core: marks a member whose value is stored and exported encrypted.
using System;

namespace Octopus.Shared.Model
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class EncryptedAttribute : Attribute
    {
    }
}
