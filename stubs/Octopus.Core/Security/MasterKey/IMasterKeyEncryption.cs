// Stand-in of the server core: encryption with a master key (AES from the BCL), and the encrypted value it gives.
using System.IO;

namespace Octopus.Core.Security.MasterKey
{
    public interface IMasterKeyEncryption
    {
        EncryptedBytes ToCiphertext(byte[] plaintext);
        byte[] ToPlaintext(EncryptedBytes encrypted);

        /// <summary>
        /// Decrypts base64 text holding the initialization vector followed by the ciphertext.
        /// </summary>
        byte[] ToDecryptedBytes(string ciphertext);

        /// <summary>
        /// Decrypts a stream holding the initialization vector followed by the ciphertext, as it
        /// is read; disposing the result disposes the given stream.
        /// </summary>
        Stream ReadAsPlaintext(Stream ciphertext);
    }

    /// <summary>
    /// Ciphertext with the initialization vector (salt) it was encrypted with. In JSON an object
    /// with base64 "Ciphertext" and "Salt".
    /// </summary>
    public class EncryptedBytes
    {
        public EncryptedBytes(byte[] ciphertext, byte[] salt)
        {
            Ciphertext = ciphertext;
            Salt = salt;
        }

        public byte[] Ciphertext { get; }
        public byte[] Salt { get; }
    }
}
