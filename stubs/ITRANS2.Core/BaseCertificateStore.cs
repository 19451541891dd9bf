// Stand-in for the maker's ITRANS2.Core.Certificate.BaseCertificateStore, which can't be had (see stubs/README.md).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace ITRANS2.Core.Certificate
{
    public abstract class BaseCertificateStore
    {
        /// <summary>
        /// The certificates as the last ReloadAllCertificates found them.
        /// </summary>
        public List<X509Certificate2> Certificates { get; protected set; } = new List<X509Certificate2>();

        public abstract void ReloadAllCertificates();

        public abstract void AddCertificate(X509Certificate2 certificate, bool overwriteExisting);

        public abstract void AddCertificate(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation, bool overwriteExisting);

        public abstract void DeleteCertificate(X509Certificate2 certificate);

        /// <summary>
        /// The certificate with the latest NotAfter whose subject and issuer common names are the ones given, or null.
        /// </summary>
        public X509Certificate2 GetLatestCertificate(string issuedTo, string issuedBy)
        {
            return GetLatest(c => c.GetNameInfo(X509NameType.SimpleName, false) == issuedTo && c.GetNameInfo(X509NameType.SimpleName, true) == issuedBy);
        }

        /// <summary>
        /// The certificate with the latest NotAfter whose subject is the one given, or null.
        /// </summary>
        public X509Certificate2 GetLatestCertificate(string subject)
        {
            return GetLatest(c => c.Subject == subject);
        }

        private X509Certificate2 GetLatest(Func<X509Certificate2, bool> match)
        {
            ReloadAllCertificates();
            return Certificates.Where(match).OrderByDescending(c => c.NotAfter).FirstOrDefault();
        }
    }
}
