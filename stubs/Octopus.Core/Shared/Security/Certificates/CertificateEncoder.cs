// Stand-in of the server core: reads a certificate, with its private key, from base64 PKCS#12 bytes.
using System;
using System.Security.Cryptography.X509Certificates;

namespace Octopus.Shared.Security.Certificates
{
    public static class CertificateEncoder
    {
        public static X509Certificate2 FromBase64String(string certificateBytes)
        {
            return X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(certificateBytes), null, X509KeyStorageFlags.Exportable);
        }
    }
}
