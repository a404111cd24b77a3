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
            return new CryptoStream(new ReadOnlyStream(ciphertext), aes.CreateDecryptor(), CryptoStreamMode.Read);
        }

        Aes CreateAes()
        {
            var aes = Aes.Create();
            aes.Key = masterKey;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }

        /// <summary>
        /// The ciphertext as the decrypting stream reads it. A CryptoStream disposed before its
        /// last block (as when a wrong key fails on the padding) flushes the stream under it, which
        /// a read-only stream such as a package part refuses; read-only, there is nothing to flush.
        /// </summary>
        class ReadOnlyStream : Stream
        {
            readonly Stream inner;

            public ReadOnlyStream(Stream inner)
            {
                this.inner = inner;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public override void Flush()
            {
            }

            public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                    inner.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
