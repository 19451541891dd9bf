using System;
using System.Globalization;
using ZENLELIX.Common;
using ITRANS2.Core.Certificate;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using DigitalId.Common;
using ZENLELIX.Common.Logging;

namespace DigitalIdUpdater
{
    public class CertificateDetail
    {
        /// <summary>
        /// Shared by every instance and read by GetUserCertificatesWithRenewalDetail, where a
        /// certificate whose Expiry falls before this cut-off is flagged either for replacement or
        /// as unused.
        /// </summary>
        public static DateTime CertExpiryCutOff;

        static CertificateDetail()
        {
            // The configured value must be exactly eight digits in yyyyMMdd form, and the built-in
            // default is used when the setting is absent. A malformed value makes ParseExact throw
            // inside the static constructor, so the first use of the type fails with a
            // TypeInitializationException.
            CertExpiryCutOff = DateTime.ParseExact(ICDConfigurationManager.GetValueOrDefault("DigitalIdUpdater", "CertificateExpiryCutOff", "20241010"), "yyyyMMdd", CultureInfo.InvariantCulture);
        }

        public CertificateDetail(X509Certificate2 cert)
        {
            Certificate = cert;

            // Details are extracted once here, so Name, ProviderId, OfficeId and Expiry are a
            // fixed snapshot of the certificate passed in.
            ZENLELIX.Common.CertificateDetail detail = CertificateHelper.GetCertificateDetails(Certificate);

            Name = detail.Name;
            ProviderId = detail.ProviderNumber;
            OfficeId = detail.OfficeNumber;
            Expiry = detail.Expiry;
        }

        public string Name { get; }
        public string ProviderId { get; }
        public string OfficeId { get; }
        public string CertName
        {
            get
            {
                // For example, Name "N", ProviderId "12" and OfficeId "345" give "Dr. N 12-345".
                return "Dr. " + Name + " " + ProviderId + "-" + OfficeId;
            }
        }

        public DateTime Expiry { get; }
        public X509Certificate2 Certificate { get; }
    }

    /// <summary>
    /// Adds the flags and localized status text that GetUserCertificatesWithRenewalDetail fills in
    /// after construction.
    /// </summary>
    public class CertificateWithRenewalDetail : CertificateDetail
    {
        public CertificateWithRenewalDetail(X509Certificate2 cert) : base(cert)
        {
        }

        public bool RenewalNeeded { get; set; }
        public bool ReadyToBeRemoved { get; set; }
        public string Status { get; set; }
    }

    public class CertificateStoreHelper
    {
        /// <summary>
        /// A comma-separated list of issuer names that GetUserCertificatesFromCertificateStore
        /// splits and matches against each certificate's issuer.
        /// </summary>
        private readonly string ProviderCertIssuedBy;
        private readonly Logger Logger;
        public BaseCertificateStore CertificateStore;

        public CertificateStoreHelper(string storeName, StoreLocation storeLocation, string providerCertIssuedBy, Logger logger)
        {
            CertificateStore = new WindowsCertificateStore(storeName, storeLocation, logger);
            ProviderCertIssuedBy = providerCertIssuedBy;
            Logger = logger;
        }

        /***** PUBLIC METHODS *****/

        /// <summary>
        /// Get all the user certificates from store and remove old duplicates 
        /// </summary>
        /// <returns>Selected Certificates</returns>
        private List<CertificateDetail> GetMostRecentUserCertificatesFromCertificateStore()
        {
            List<CertificateDetail> filteredCerts = new List<CertificateDetail>();
            // The key separates provider and office numbers, so provider "12" office "345" and
            // provider "123" office "45" group apart.
            IEnumerable<IGrouping<string, CertificateDetail>> certsGroupedByProviderOfficeId = GetUserCertificatesFromCertificateStore().GroupBy(c => c.ProviderId + "-" + c.OfficeId);
            foreach (IGrouping<string, CertificateDetail> certGroup in certsGroupedByProviderOfficeId)
            {
                if (!certGroup.Key.IsNullOrWhiteSpace())
                {
                    // Keeps the certificate with the latest NotAfter in the group, so an older
                    // copy of the same provider and office pair drops out.
                    CertificateDetail cert = certGroup.OrderByDescending(c => c.Certificate.NotAfter).FirstOrDefault();
                    // If even the newest certificate in a group has passed NotAfter, the whole
                    // group is left out, and none of its certificates count as latest.
                    if (cert.Certificate.NotAfter > DateTime.Now)
                    {
                        filteredCerts.Add(cert);
                    }
                }
            }
            return filteredCerts;
        }

        public List<CertificateWithRenewalDetail> GetUserCertificatesWithRenewalDetail()
        {
            List<CertificateWithRenewalDetail> certsWithRenewaldetails = new List<CertificateWithRenewalDetail>();
            // Each of these two calls reloads the store on its own, so the two lists come from
            // separate reads of it.
            List<CertificateDetail> certificates = GetUserCertificatesFromCertificateStore();
            List<CertificateDetail> mostRecentCertificates = GetMostRecentUserCertificatesFromCertificateStore();
            foreach (CertificateDetail cert in certificates)
            {
                CertificateWithRenewalDetail certToAdd = new CertificateWithRenewalDetail(cert.Certificate);
                // A certificate counts as latest only if both its thumbprint and its serial number
                // match a certificate in the most-recent list.
                bool isLatestProviderOfficeId = mostRecentCertificates.Any(c => c.Certificate.Thumbprint == certToAdd.Certificate.Thumbprint && c.Certificate.SerialNumber == certToAdd.Certificate.SerialNumber);
                // The checks run in order, so an expired certificate is always marked Expired
                // whether or not it is latest. For an unexpired one below the cut-off, the latest
                // of its pair needs replacing and any other is unused. Anything on or after the
                // cut-off is Good.
                if (certToAdd.Expiry < DateTime.Now)
                {
                    certToAdd.Status = Localization.GetString("Expired");
                    certToAdd.ReadyToBeRemoved = true;
                }
                else if (isLatestProviderOfficeId && certToAdd.Expiry < CertificateDetail.CertExpiryCutOff)
                {
                    certToAdd.Status = Localization.GetString("NeedsReplacing");
                    certToAdd.RenewalNeeded = true;
                }
                else if (!isLatestProviderOfficeId && certToAdd.Expiry < CertificateDetail.CertExpiryCutOff)
                {
                    certToAdd.Status = Localization.GetString("Unused");
                    certToAdd.ReadyToBeRemoved = true;
                }
                else
                {
                    certToAdd.Status = Localization.GetString("Good");
                }
                certsWithRenewaldetails.Add(certToAdd);
            }
            return certsWithRenewaldetails;
        }

        /// <summary>
        /// Removal is passed straight to the underlying store, and the lists built above are not
        /// updated.
        /// </summary>
        public void RemoveCertificateFromStore(X509Certificate2 certToRemove)
        {
            CertificateStore.DeleteCertificate(certToRemove);
        }

        /***** PRIVATE AND PROTECTED METHODS *****/

        /// <summary>
        /// Get all the user certificates from store
        /// </summary>
        /// <returns>All matching Certificates</returns>
        private List<CertificateDetail> GetUserCertificatesFromCertificateStore()
        {
            // Empty entries from stray commas are dropped here, and each remaining entry is
            // trimmed and lower-cased at comparison time.
            string[] issuers = ProviderCertIssuedBy.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            List<CertificateDetail> certificatesAvailable = new List<CertificateDetail>();
            // Reloading first makes Certificates reflect the store's current contents rather than
            // an earlier read.
            CertificateStore.ReloadAllCertificates();
            foreach (X509Certificate2 cert in CertificateStore.Certificates)
            {
                ZENLELIX.Common.CertificateDetail detail = CertificateHelper.GetCertificateDetails(cert);
                // A certificate is kept only if it has a private key, its issuer name matches one
                // of the configured issuers with the first three characters skipped and case
                // ignored, and both provider and office numbers are present. For example, issuer
                // "CN=Example CA" is compared as "example ca".
                if (cert.HasPrivateKey &&
                    issuers.Any(issuer => cert.Issuer.Substring(3).ToLower().Equals(issuer.Trim().ToLower())) &&
                    !detail.ProviderNumber.IsNullOrWhiteSpace() &&
                    !detail.OfficeNumber.IsNullOrWhiteSpace())
                {
                    certificatesAvailable.Add(new CertificateDetail(cert));
                }
            }
            return certificatesAvailable;
        }
    }
}
