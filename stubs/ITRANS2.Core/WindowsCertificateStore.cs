// Stand-in for the maker's ITRANS2.Core.Certificate.WindowsCertificateStore, which can't be had (see stubs/README.md):
// the runtime's own X509Store stands in for the Windows certificate store.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using ZENLELIX.Common.Logging;

namespace ITRANS2.Core.Certificate
{
    public class WindowsCertificateStore : BaseCertificateStore
    {
        private readonly string _storeName;
        private readonly StoreLocation _storeLocation;
        private readonly Logger _logger;

        public WindowsCertificateStore(string storeName, StoreLocation storeLocation, Logger logger)
        {
            _storeName = storeName;
            _storeLocation = storeLocation;
            _logger = logger;
        }

        public override void ReloadAllCertificates()
        {
            using (var store = new X509Store(_storeName, _storeLocation))
            {
                store.Open(OpenFlags.ReadOnly);
                Certificates = store.Certificates.Cast<X509Certificate2>().ToList();
            }
        }

        public override void AddCertificate(X509Certificate2 certificate, bool overwriteExisting)
        {
            Add(new X509Store(_storeName, _storeLocation), certificate, overwriteExisting);
        }

        public override void AddCertificate(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation, bool overwriteExisting)
        {
            Add(new X509Store(storeName, storeLocation), certificate, overwriteExisting);
        }

        public override void DeleteCertificate(X509Certificate2 certificate)
        {
            using (var store = new X509Store(_storeName, _storeLocation))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(certificate);
            }

            if (certificate.HasPrivateKey && IsMono)
            {
                using (var key = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = MonoKeyContainerName(certificate) }))
                {
                    key.PersistKeyInCsp = false;
                    key.Clear();
                }
            }

            _logger.Info($"Certificate {certificate.Subject} ({certificate.Thumbprint}) deleted from store {_storeName}.");
        }

        private void Add(X509Store store, X509Certificate2 certificate, bool overwriteExisting)
        {
            using (store)
            {
                store.Open(OpenFlags.ReadWrite);
                if (!overwriteExisting && store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count > 0)
                {
                    _logger.Info($"Certificate {certificate.Subject} ({certificate.Thumbprint}) is already in store {store.Name}.");
                    return;
                }

                store.Add(certificate);
            }

            // Mono's X509Store drops the private key; mono finds the key of a stored certificate again
            // only in a key container named after the certificate's hash.
            if (certificate.HasPrivateKey && IsMono)
            {
                using (var key = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = MonoKeyContainerName(certificate) }))
                {
                    // Imported before it is persisted: persisting first would save a newly generated key.
                    key.ImportParameters(certificate.GetRSAPrivateKey().ExportParameters(true));
                    key.PersistKeyInCsp = true;
                }
            }

            _logger.Info($"Certificate {certificate.Subject} ({certificate.Thumbprint}) added to store {store.Name}.");
        }

        private static bool IsMono => Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// Mono's certificate hash: the digest of the to-be-signed part, taken with the digest of the certificate's own
        /// signature algorithm, in upper-case hex.
        /// </summary>
        private static string MonoKeyContainerName(X509Certificate2 certificate)
        {
            var parsed = new X509CertificateParser().ReadCertificate(certificate.RawData);
            var digestName = parsed.SigAlgName.Substring(0, parsed.SigAlgName.IndexOf("WITH", StringComparison.OrdinalIgnoreCase));
            return Hex.ToHexString(DigestUtilities.CalculateDigest(digestName, parsed.GetTbsCertificate())).ToUpperInvariant();
        }
    }
}
