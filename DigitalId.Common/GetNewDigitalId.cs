/*
 * Obtains a new client certificate from the DigitalId web service and installs it together with
 * the CA certificates returned with it. Callers either supply an access code for a first request,
 * or let the class scan the certificate store for provider/office certificates near expiry and
 * renew each one, authenticating with the old certificate. Every path ends in RenewCertificate. It
 * builds a CSR whose key pair is held in memory for the Windows store or inside a Java keystore,
 * posts it as JSON, and sorts the returned certificates into store locations. The configured store
 * type selects the key handling in both the request and the install steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ZENLELIX.Common;
using ZENLELIX.Common.Logging;
using DigitalId.CSRGenerator;
using ITRANS2.Core.Certificate;
using Newtonsoft.Json;

namespace DigitalId.Common
{
    public class GetNewDigitalId
    {
        private readonly Guid _installationId;
        private readonly string _digitalIdWebServiceUrl;
        /// <summary>
        /// Comma-separated list of issuer names; a stored certificate counts as a provider
        /// certificate only when its issuer, minus its first three characters, matches one trimmed
        /// entry case-insensitively.
        /// </summary>
        private readonly string _providerCertIssuedBy;
        /// <summary>
        /// Days before expiry at which a certificate falls due for renewal; with the default 30, a
        /// certificate expiring in 20 days is renewed and one expiring in 45 days is not.
        /// </summary>
        private readonly int _certificatePreRenewalDays;
        private readonly Logger _logger;
        /// <summary>
        /// The concrete store type decides how keys are generated and where certificates go; only
        /// WindowsCertificateStore and JavaCertificateStore are handled, and any other type makes
        /// renewal return false.
        /// </summary>
        private readonly BaseCertificateStore _certificateStore;

        public GetNewDigitalId(Guid installationId, string digitalIdWebServiceUrl, string providerCertIssuedBy, Logger logger, BaseCertificateStore certificateStore, int certificatePreRenewalDays = 30)
        {
            _installationId = installationId;
            _digitalIdWebServiceUrl = digitalIdWebServiceUrl;
            _providerCertIssuedBy = providerCertIssuedBy;
            _certificatePreRenewalDays = certificatePreRenewalDays;
            _logger = logger;
            _certificateStore = certificateStore;
        }

        /// <summary>
        /// Initialise the process of renewing all the certificates needed for GetNewDigitalId.
        /// </summary>
        /// <param name="accessCode"></param>
        /// <param name="certificateRequestGenerator"></param>
        /// <param name="sourceApplication"></param>
        /// <returns></returns>
        public bool HandleGetNewDigitalId(string accessCode, ICertificateRequestGenerator certificateRequestGenerator, string sourceApplication)
        {
            try
            {
                _logger.Info("GetNewDigitalId Call received with Access Code.");
                // A blank code is rejected before any key pair is generated or the service is
                // contacted; otherwise the code authenticates the request, so no certificate is
                // passed on.
                if (string.IsNullOrWhiteSpace(accessCode))
                {
                    _logger.Info("Access Code can not be null or empty. No new digital Id will be requested.");
                    return false;
                }

                return RenewCertificate(certificateRequestGenerator, sourceApplication, accessCode, null);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and turned into false, so the caller receives a success
                // flag rather than an exception.
                _logger.Error($"An Exception occured in HandleGetNewDigitalId method with Access Code. Message: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Initialise the process of renewing all the certificates needed for GetNewDigitalId.
        /// </summary>
        /// <param name="certificateRequestGenerator"></param>
        /// <param name="sourceApplication"></param>
        /// <returns></returns>
        public bool HandleGetNewDigitalId(ICertificateRequestGenerator certificateRequestGenerator, string sourceApplication)
        {
            try
            {
                _logger.Info("GetNewDigitalId Call received without Access Code.");
                // Candidates are certificates that have a private key, come from a configured
                // issuer, are not yet expired and carry both provider and office numbers.
                var userCertificates = GetUserCertificatesFromCertificateStore();
                _logger.Info($"Fetched a total of {userCertificates.Count} client certificates from the User Certificate Store.");

                // Filter the client certificates to those that are about to expire.
                // If a valid certificate for the same provider and office is already installed, it is not renewed again.
                var certificatesNeedingRenewal = FilterCertificatesNeedingRenewal(userCertificates);
                _logger.Info($"Only a total of {certificatesNeedingRenewal.Count} client certificates needs to be renewed at the moment.");

                var allRenewed = true;
                foreach (var certificate in certificatesNeedingRenewal)
                {
                    // The non-short-circuit &= still calls RenewProviderCertificate for each
                    // remaining certificate after a failure; the result is true only if all
                    // succeeded, and an empty list yields true.
                    allRenewed &= RenewProviderCertificate(certificateRequestGenerator, certificate, sourceApplication);
                }
                return allRenewed;
            }
            catch (Exception ex)
            {
                _logger.Error($"An Exception occured in HandleGetNewDigitalId method without Access Code. Message: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Renews a provider certificate only using cert for authentication.
        /// </summary>
        /// <param name="certificateRequestGenerator"></param>
        /// <param name="certificate"></param>
        /// <param name="sourceApplication"></param>
        /// <returns></returns>
        public bool RenewProviderCertificate(ICertificateRequestGenerator certificateRequestGenerator, X509Certificate2 certificate, string sourceApplication)
        {
            // Passing no access code makes RenewCertificate attach this certificate as the TLS
            // client certificate that authenticates the renewal.
            var result = RenewCertificate(certificateRequestGenerator, sourceApplication, null, certificate);
            // Details are read from the old certificate and are used here only for the log lines.
            var certificateDetails = CertificateHelper.GetCertificateDetails(certificate);
            if (result)
            {
                _logger.Info($"Client certificate: Provider Id {certificateDetails.ProviderNumber}, Office Id: {certificateDetails.OfficeNumber} renewed successfully.");
            }
            else
            {
                _logger.Info($"Client certificate: Provider Id {certificateDetails.ProviderNumber}, Office Id: {certificateDetails.OfficeNumber} failed to be renewed.");
            }

            return result;
        }

        /// <summary>
        /// Given a certificate which can be used to sign the certificate renewal request, 
        /// renew the client certificate and insert it into the certificate store.
        /// Works out if certificate is null if certificate renewal is an initial request that uses an access code or a repeating certificate request that used an existing certificate. 
        /// </summary>
        /// <param name="certificateRequestGenerator"></param>
        /// <param name="sourceApplication"></param>
        /// <param name="accessCode"></param>
        /// <param name="certificate"></param>
        /// <returns></returns>
        private bool RenewCertificate(ICertificateRequestGenerator certificateRequestGenerator, string sourceApplication, string accessCode = null, X509Certificate2 certificate = null)
        {
            try
            {
                // Stays null for the Java store, whose key lives inside the keystore under the
                // alias instead.
                RSACryptoServiceProvider rsaKeyPair = null;
                string certificateRequest;
                // A fresh GUID alias names the new Java key pair until the signed certificate
                // arrives and the entry is renamed.
                var alias = Guid.NewGuid().ToString();
                // The store type decides who owns the private key: the generator hands it back in
                // memory for Windows, while the Java store generates and keeps it itself.
                switch (_certificateStore)
                {
                    case WindowsCertificateStore _:
                        certificateRequest = certificateRequestGenerator.GenerateCertificateRequest(out rsaKeyPair);
                        if (string.IsNullOrWhiteSpace(certificateRequest))
                        {
                            _logger.Info($"WindowsCertificateStore: A Certificate Signing Request could not be generated. CSR: {certificateRequest}");
                            return false;
                        }

                        break;
                    case JavaCertificateStore certStore:
                        certStore.GenerateKeyPair(alias);
                        certificateRequest = certStore.GenerateKeySigningRequest(alias);
                        if (string.IsNullOrWhiteSpace(certificateRequest))
                        {
                            _logger.Info($"JavaCertificateStore: A Certificate Signing Request could not be generated. CSR: {certificateRequest}");
                            return false;
                        }

                        break;
                    default:
                        // Any other store type throws here; the outer catch logs it and the method
                        // returns false.
                        throw new NotImplementedException($"No implementation found for Certificate Store Type: {_certificateStore.GetType()} to generate a Certificate Request");
                }

                var request = (HttpWebRequest)WebRequest.Create(_digitalIdWebServiceUrl + "/api/GetNewDigitalId");
                request.ContentType = "text/json";
                request.Method = "POST";

                // Lets the DigitalId Web service know which application the call comes from.
                if (!string.IsNullOrWhiteSpace(sourceApplication))
                {
                    request.Headers.Add("SourceApplication", sourceApplication);
                }

                GetNewDigitalIdRequest getNewDigitalIdRequest;
                // A blank access code selects certificate authentication; a non-blank one is sent
                // in the body instead and no client certificate is attached.
                if (string.IsNullOrWhiteSpace(accessCode))
                {
                    _logger.Info("Access Code was not provided therefore a Client Certificate will be sent to validate the request when calling DigitalId Web service.");
                    getNewDigitalIdRequest = new GetNewDigitalIdRequest
                    {
                        InstallationId = _installationId,
                        CertificateRequest = certificateRequest
                    };

                    // This path relies on the caller passing the existing certificate, as
                    // RenewProviderCertificate does, to prove identity over TLS.
                    request.ClientCertificates.Add(certificate);
                }
                else
                {
                    _logger.Info("An Access Code was provided and will be sent to validate the request when calling DigitalId Web service.");
                    getNewDigitalIdRequest = new GetNewDigitalIdRequest
                    {
                        InstallationId = _installationId,
                        AccessCode = accessCode,
                        CertificateRequest = certificateRequest
                    };
                }

                // Disposing the writer closes the request stream, which has to happen before
                // GetResponse sends the request and reads the reply.
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    var json = JsonConvert.SerializeObject(getNewDigitalIdRequest);
                    streamWriter.Write(json);
                    streamWriter.Flush();
                }

                // Error status codes normally make GetResponse throw a WebException, which the
                // outer catch turns into false.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        _logger.Info("Received an HttpStatusCode.OK response from DigitalId web service.");
                        string json;
                        using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        {
                            json = reader.ReadToEnd();
                        }

                        var getNewDigitalIdResponse = JsonConvert.DeserializeObject<GetNewDigitalIdResponse>(json);

                        // The payload is Base64; the decoded bytes may hold several certificates,
                        // which Import loads into one collection.
                        var rawCert = Convert.FromBase64String(getNewDigitalIdResponse.CertificateResponse);

                        var importCerts = new X509Certificate2Collection();
                        importCerts.Import(rawCert);

                        var isCertificateAdded = false;
                        foreach (var c in importCerts)
                        {
                            // The two named issuing-CA subjects go to the current user's
                            // intermediate certification authorities store on Windows.
                            if (c.Subject == @"CN=SelteTorTestCA" || c.Subject == @"CN=SelteTorCA")
                            {
                                switch (_certificateStore)
                                {
                                    case WindowsCertificateStore _:
                                        _certificateStore.AddCertificate(c, StoreName.CertificateAuthority, StoreLocation.CurrentUser, false);
                                        isCertificateAdded = true;
                                        break;
                                    case JavaCertificateStore _:
                                        _certificateStore.AddCertificate(c, false);
                                        isCertificateAdded = true;
                                        break;
                                    default:
                                        throw new Exception($"An unknown certificate store: {_certificateStore.GetType()}");
                                }
                            }

                            // The root subject goes to the current user's trusted root store on
                            // Windows; the Java store takes both kinds of CA certificate the same
                            // way.
                            if (c.Subject == @"CN=SelteTorROOTCA")
                            {
                                switch (_certificateStore)
                                {
                                    case WindowsCertificateStore _:
                                        _certificateStore.AddCertificate(c, StoreName.Root, StoreLocation.CurrentUser, false);
                                        isCertificateAdded = true;
                                        break;
                                    case JavaCertificateStore _:
                                        _certificateStore.AddCertificate(c, false);
                                        isCertificateAdded = true;
                                        break;
                                    default:
                                        throw new Exception($"An unknown certificate store: {_certificateStore.GetType()}");
                                }
                            }

                            // A certificate not issued by the root subject is treated as the one
                            // issued for this request and is paired with the key generated above.
                            if (c.Issuer != @"CN=SelteTorROOTCA")
                            {
                                switch (_certificateStore)
                                {
                                    case WindowsCertificateStore _:
                                        // Attaching the in-memory key from the CSR step matters:
                                        // without it, GetUserCertificatesFromCertificateStore
                                        // would later skip this certificate because HasPrivateKey
                                        // is false.
                                        c.PrivateKey = rsaKeyPair;

                                        var certificateDetails = CertificateHelper.GetCertificateDetails(c);

                                        // The friendly name is ProviderNumber-OfficeNumber, e.g.
                                        // provider 123 and office 45 give 123-45, falling back to
                                        // the certificate's Name when either number is blank.
                                        var friendlyName = string.IsNullOrWhiteSpace(certificateDetails.ProviderNumber) || string.IsNullOrWhiteSpace(certificateDetails.OfficeNumber) ? certificateDetails.Name : $"{certificateDetails.ProviderNumber}-{certificateDetails.OfficeNumber}";

                                        c.FriendlyName = friendlyName;

                                        _certificateStore.AddCertificate(c, false);

                                        isCertificateAdded = true;
                                        break;
                                    case JavaCertificateStore certStore:
                                        // Stores the signed certificate against the key pair
                                        // created under the GUID alias.
                                        certStore.ImportSignedKey(alias, c);

                                        var certificateDetailsJava = CertificateHelper.GetCertificateDetails(c);

                                        var friendlyNameJava = string.IsNullOrWhiteSpace(certificateDetailsJava.ProviderNumber) || string.IsNullOrWhiteSpace(certificateDetailsJava.OfficeNumber) ? certificateDetailsJava.Name : $"{certificateDetailsJava.ProviderNumber}-{certificateDetailsJava.OfficeNumber}";

                                        // The entry already held under the friendly name is
                                        // deleted before the temporary alias is renamed to it, so
                                        // the renewed certificate takes over that name in the
                                        // keystore.
                                        certStore.DeleteAlias(friendlyNameJava);
                                        certStore.UpdateKeyAlias(alias, friendlyNameJava);

                                        break;
                                }
                            }
                        }

                        // The flag only changes the log message; an OK response returns true even
                        // when nothing was installed.
                        if (isCertificateAdded)
                        {
                            _logger.Info("Received certificates are installed in certificate store successfully.");
                        }
                        else
                        {
                            _logger.Info($"No new certificates are installed in certificate store. Received {importCerts.Count} certificates in total");
                        }

                        return true;
                    }

                    // A non-OK status that does not throw ends here with nothing installed.
                    _logger.Info($"Received Http Status Code: {response.StatusCode}: {response.StatusCode} response from DigitalId web service therefore No new client certificates are added to the Certificate store");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"An Exception occured in RenewCertificate method therefore No new client certificates are added to the Certificate store. Message: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Get user certificates from the certificate store.
        /// </summary>
        /// <returns></returns>
        private List<X509Certificate2> GetUserCertificatesFromCertificateStore()
        {
            // RemoveEmptyEntries drops zero-length entries, so "A,,B" yields A and B; the
            // remaining entries are trimmed at comparison time.
            var issuers = _providerCertIssuedBy.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var userCertificates = new List<X509Certificate2>();
            // Reloading first lets the scan see certificates installed since the store was last
            // read, including ones added by an earlier renewal.
            _certificateStore.ReloadAllCertificates();
            foreach (var cert in _certificateStore.Certificates)
            {
                var certificateDetails = CertificateHelper.GetCertificateDetails(cert);
                // Issuer.Substring(3) drops the first three characters, such as a leading CN=, so
                // an issuer of CN=Example CA matches an entry of " example ca ". Expiry here is
                // checked against local time.
                if (cert.HasPrivateKey && issuers.Any(issuer => cert.Issuer.Substring(3).ToLower().Equals(issuer.Trim().ToLower())) && cert.NotAfter > DateTime.Now && !string.IsNullOrWhiteSpace(certificateDetails.ProviderNumber) && !string.IsNullOrWhiteSpace(certificateDetails.OfficeNumber))
                {
                    userCertificates.Add(cert);
                }
            }

            return userCertificates;
        }

        /// <summary>
        /// Given a list of certificates, filter certificates that are about to expire or has expired without any other valid certificates installed. 
        /// </summary>
        /// <param name="certificates"></param>
        /// <returns></returns>
        private List<X509Certificate2> FilterCertificatesNeedingRenewal(List<X509Certificate2> certificates)
        {
            var filteredList = new List<X509Certificate2>();


            // Grouping by provider and office lets one up-to-date certificate for a pair stop its
            // older siblings from being renewed; a key looks like 123-45.
            var certificatesGroupedByProviderOfficeId = certificates.GroupBy(c => CertificateHelper.GetCertificateDetails(c).ProviderNumber + "-" + CertificateHelper.GetCertificateDetails(c).OfficeNumber);
            foreach (var certificateGroup in certificatesGroupedByProviderOfficeId)
            {
                if (!string.IsNullOrWhiteSpace(certificateGroup.Key))
                {
                    var certificateExpiryCutOffDate = new DateTime(2024, 10, 10);
                    // A group counts as covered when any certificate expires after both the fixed
                    // cut-off date and the pre-renewal window measured from now in UTC. With 30
                    // days, certificates expiring in 10 and 90 days (both after the cut-off) leave
                    // the group covered, and nothing is renewed.
                    var hasValidCertificate = certificateGroup.Any(pc => pc.NotAfter > certificateExpiryCutOffDate && pc.NotAfter > DateTime.UtcNow.AddDays(_certificatePreRenewalDays));
                    if (!hasValidCertificate)
                    {
                        // Otherwise only the latest-expiring certificate of the group is renewed,
                        // so a pair yields at most one request; certificates expiring in 10 and 20
                        // days give the 20-day one. Groups are never empty, so this is not null.
                        var certificate = certificateGroup.OrderByDescending(c => c.NotAfter).FirstOrDefault();
                        if ((certificate.NotAfter < certificateExpiryCutOffDate) || (certificate.NotAfter < DateTime.UtcNow.AddDays(_certificatePreRenewalDays)))
                        {
                            filteredList.Add(certificate);
                        }
                    }
                }
            }

            return filteredList;
        }
    }


    /// <summary>
    /// JSON body posted to the service; AccessCode is left unset on the certificate-authenticated
    /// path.
    /// </summary>
    public class GetNewDigitalIdRequest
    {
        public Guid InstallationId { get; set; }

        public string AccessCode { get; set; }

        public string CertificateRequest { get; set; }
    }
    /// <summary>
    /// Reply body; CertificateResponse holds Base64-encoded certificate data.
    /// </summary>
    public class GetNewDigitalIdResponse
    {
        public string CertificateResponse { get; set; }
    }
}
