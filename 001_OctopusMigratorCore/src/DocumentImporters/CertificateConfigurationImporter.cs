/*
 * Imports the server certificate configuration and skips the source document with id
 * "certificate-azure". If the converted document has no certificate data, the certificate is
 * rebuilt from the decrypted base64 CertificateBytes field. When the destination already holds a
 * certificate with the same thumbprint, the existing document is returned instead.
 */
using System;
using FluentValidation;
using Octopus.Core;
using Octopus.Core.Model;
using Octopus.Core.Model.Configuration;
using Octopus.Diagnostics;
using Octopus.Migrator.Core.ImportProcess;
using Octopus.Shared.Security.Certificates;

namespace Octopus.Migrator.Core.DocumentImporters
{
    public class CertificateConfigurationImporter : ConventionBasedImporter<CertificateConfiguration>
    {
        /// <summary>
        /// Registers a mapping so that documents stored under the Certificate type name from
        /// Octopus.Core deserialize as CertificateConfiguration. A static constructor runs once,
        /// before the class is first used.
        /// </summary>
        static CertificateConfigurationImporter()
        {
            TypeConversionBinder.Instance.RegisterTypeConversion("Octopus.Core", "Octopus.Core.Model.Certificates.Certificate", typeof(CertificateConfiguration));
        }

        public CertificateConfigurationImporter(IValidator<CertificateConfiguration> validator) : base(validator)
        {
            SpecialIds();
        }

        public override bool Filter(ImportedDocument source, ImportContext context)
        {
            return source.SourceId != "certificate-azure";
        }

        protected override CertificateConfiguration Convert(ImportedDocument source,
            ImportContext context,
            string destinationId,
            CertificateConfiguration existing)
        {
            CertificateConfiguration result = base.Convert(source, context, destinationId, existing);

            if (result.CertificateData == null)
            {
                result.SetX509Certificate(CertificateEncoder.FromBase64String(source.DecryptAsBase64("CertificateBytes")));
            }

            if (existing != null && result.Thumbprint == existing.Thumbprint)
            {
                return existing;
            }

            return result;
        }
    }
}
