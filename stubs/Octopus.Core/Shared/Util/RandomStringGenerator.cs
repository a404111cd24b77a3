// Stand-in of the server core: random keys of lower-case letters and digits.
using System.Security.Cryptography;

namespace Octopus.Shared.Util
{
    public static class RandomStringGenerator
    {
        const string Characters = "abcdefghijklmnopqrstuvwxyz0123456789";

        public static string Generate(int length)
        {
            return new string(RandomNumberGenerator.GetItems<char>(Characters, length));
        }
    }
}
