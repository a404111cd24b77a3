// Stand-in of the server core: AES-CBC encryption with the master key as the AES key, a fresh IV each time.
using System;
using System.IO;
using System.Security.Cryptography;

namespace Octopus.Core.Security.MasterKey
{
    public class MasterKeyEncryption : IMasterKeyEncryption
    {
        readonly byte[] masterKey;

        /// <summary>
        /// The key must be 16, 24 or 32 bytes long.
        /// </summary>
        public MasterKeyEncryption(byte[] masterKey)
        {
            using (var aes = Aes.Create())
                aes.Key = masterKey;
            this.masterKey = masterKey;
        }

        public EncryptedBytes ToCiphertext(byte[] plaintext)
        {
            using (var aes = CreateAes())
            {
                aes.GenerateIV();
                return new EncryptedBytes(aes.EncryptCbc(plaintext, aes.IV), aes.IV);
            }
        }

        public byte[] ToPlaintext(EncryptedBytes encrypted)
        {
            using (var aes = CreateAes())
                return aes.DecryptCbc(encrypted.Ciphertext, encrypted.Salt);
        }

        public byte[] ToDecryptedBytes(string ciphertext)
        {
            var bytes = Convert.FromBase64String(ciphertext);
            return ToPlaintext(new EncryptedBytes(bytes.AsSpan(16).ToArray(), bytes.AsSpan(0, 16).ToArray()));
        }

        public Stream ReadAsPlaintext(Stream ciphertext)
        {
            var iv = new byte[16];
            ciphertext.ReadExactly(iv);
            var aes = CreateAes();
            aes.IV = iv;
            return new CryptoStream(ciphertext, aes.CreateDecryptor(), CryptoStreamMode.Read);
        }

        Aes CreateAes()
        {
            var aes = Aes.Create();
            aes.Key = masterKey;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }
    }
}
