/*
 * Keeps client certificates in a local certificate store in step with a remote web service.
 * CheckIn reloads the store and filters its certificates by issuer list, validity window, presence
 * of a private key and nonblank provider and office numbers. It then either deletes the
 * certificates that expired more than a day ago, or posts every currently valid one in a single
 * JSON check-in request authenticated with the first of them. GetCertificate finds the latest ICD
 * or CCDWS certificate in the store and, when none is usable or it is near expiry, downloads a
 * password-protected certificate and adds it to the store. Both classes read the HTTP timeout from
 * the DigitalId configuration section, and their public entry points log exceptions and return
 * false or null instead of rethrowing.
 */
using ZENLELIX.Common;
using ZENLELIX.Common.Logging;
using ITRANS2.Core.Certificate;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace DigitalId.Common
{
    /// <summary>
    /// Filters store certificates by the comma-separated issuer list, then removes the expired ones
    /// or reports the valid ones to the /api/CheckIn endpoint of the configured service URL.
    /// </summary>
    public class CheckIn
    {
        private readonly Guid _installationId;        
        private readonly string _digitalIdWebServiceUrl;
        /// <summary>
        /// Comma-separated issuer names. Each entry is trimmed and compared case-insensitively with
        /// the certificate's full Issuer string after its first three characters are dropped, so an
        /// Issuer of "CN=Test CA" matches an entry of " test ca".
        /// </summary>
        private readonly string _providerCertIssuedBy;
        private readonly Logger _logger;
        private readonly BaseCertificateStore _certificateStore;
        
        public CheckIn(
            Guid installationId,
            string digitalIdWebServiceUrl,
            string providerCertIssuedBy,
            Logger logger,
            BaseCertificateStore certificateStore)
        {
            this._installationId = installationId;            
            this._digitalIdWebServiceUrl = digitalIdWebServiceUrl;
            this._providerCertIssuedBy = providerCertIssuedBy;
            this._logger = logger;
            this._certificateStore = certificateStore;
        }

        /// <summary>
        /// Returns true only when at least one certificate matched and every deletion finished. It
        /// returns false when the issuer setting is blank, when nothing matched, or when any step
        /// throws; deletions done before a throw stay done.
        /// </summary>
        public bool HandleExpiredCertificatesRemoval()
        {
            try
            {
                _logger.Info($"RemoveExpiredCertificates Call received");

                if (string.IsNullOrWhiteSpace(_providerCertIssuedBy))
                {
                    _logger.Error("ProviderCertIssuedBy value is not provided in icd.ini for config file, certificate removal will not be performed");
                    return false;
                }

                // RemoveEmptyEntries turns "A,,B" into two entries, but an entry of only spaces
                // survives and is trimmed to an empty string when compared.
                string[] issuers = _providerCertIssuedBy.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                var expiredCertificates = new List<X509Certificate2>();

                _certificateStore.ReloadAllCertificates();

                foreach (var certificate in _certificateStore.Certificates)
                {
                    var certDetails = CertificateHelper.GetCertificateDetails(certificate);

                    // Expired here means NotAfter is more than a day before the current local
                    // time. Run at noon, a certificate that ended at 13:00 yesterday is kept,
                    // while one that ended at 11:00 yesterday is removed.
                    if (certificate.NotAfter < DateTime.Now.AddDays(-1) && certificate.HasPrivateKey && issuers.Any(issuer => certificate.Issuer.Substring(3).ToLower().Equals(issuer.Trim().ToLower())) &&
                        !string.IsNullOrWhiteSpace(certDetails.ProviderNumber) && !string.IsNullOrWhiteSpace(certDetails.OfficeNumber))
                    {
                        // Matches are gathered first, so the total can be logged and deletion does
                        // not run while the store's collection is being enumerated.
                        expiredCertificates.Add(certificate);
                    }
                }

                if (!expiredCertificates.Any())
                {
                    _logger.Info("No expired certificates found to be removed.");
                    return false;
                }

                _logger.Info($"Total of {expiredCertificates.Count} expired Client Certificates found to be removed.");

                foreach (var certificate in expiredCertificates)
                {
                    _certificateStore.DeleteCertificate(certificate);

                    // Details are read from the in-memory certificate object, which is still
                    // available after its removal from the store.
                    var certDetails = CertificateHelper.GetCertificateDetails(certificate);

                    if(this._certificateStore is WindowsCertificateStore)
                        _logger.Info($"An expired Certificate Removed for ProviderId: {certDetails.ProviderNumber}, OfficeId: {certDetails.OfficeNumber}.");
                    else if (this._certificateStore is JavaCertificateStore)
                    {
                        // A certificate with ProviderNumber 1234 and OfficeNumber 05 is logged
                        // with alias 1234-05. Stores of any other type get no removal log line.
                        var alias = string.IsNullOrWhiteSpace(certDetails.ProviderNumber) || string.IsNullOrWhiteSpace(certDetails.OfficeNumber) ? certDetails.Name :
                                    (certDetails.ProviderNumber + "-" + certDetails.OfficeNumber);

                        _logger.Info($"An expired Certificate Removed with Alias: {alias}");
                    }
                    
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"An Exception occured in HandleExpiredCertificatesRemoval method. Message: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the service answers 200 OK. A blank issuer setting, no valid
        /// certificates, or any exception gives false.
        /// </summary>
        public bool HandleCheckIn()
        {
            try
            {
                _logger.Info($"Checkin Call received");

                if (string.IsNullOrWhiteSpace(_providerCertIssuedBy))
                {
                    _logger.Info("ProviderCertIssuedBy value is not provided in icd.ini for config file, no Checkin will be performed");
                    return false;
                }

                string[] issuers = _providerCertIssuedBy.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                var validCertificates = new List<X509Certificate2>();

                _certificateStore.ReloadAllCertificates();

                foreach (var certificate in _certificateStore.Certificates)
                {
                    var certDetails = CertificateHelper.GetCertificateDetails(certificate);

                    // Valid means the current local time lies within NotBefore and NotAfter
                    // inclusive. The same issuer, private-key and provider/office rules as in
                    // removal apply.
                    if (certificate.NotBefore <= DateTime.Now && certificate.NotAfter >= DateTime.Now && certificate.HasPrivateKey && issuers.Any(issuer => certificate.Issuer.Substring(3).ToLower().Equals(issuer.Trim().ToLower())) &&
                        !string.IsNullOrWhiteSpace(certDetails.ProviderNumber) && !string.IsNullOrWhiteSpace(certDetails.OfficeNumber))
                    {
                        validCertificates.Add(certificate);
                    }
                }

                if (!validCertificates.Any())
                {
                    _logger.Info("No valid client certificates found to be checked in.");
                    return false;
                }

                _logger.Info($"Total of {validCertificates.Count} valid Client Certificates found to be checked in.");

                // The version sent is that of the assembly whose code called HandleCheckIn, not
                // necessarily this one.
                var checkInRequest = new CheckInRequest
                {
                    InstallationId = _installationId,
                    OperatingSystem = RuntimeInformation.OSDescription,
                    Version = Assembly.GetCallingAssembly().GetName().Version.ToString()
                };

                foreach (var cert in validCertificates)
                {
                    var certDetails = CertificateHelper.GetCertificateDetails(cert);

                    // Signature carries the thumbprint. Expiry is converted to UTC before
                    // formatting, so the literal Z suffix is correct.
                    checkInRequest.Certificates.Add(new Certificate
                    {
                        ProviderNumber = certDetails.ProviderNumber,
                        OfficeNumber = certDetails.OfficeNumber,
                        SerialNumber = certDetails.SerialNumber,
                        Signature = cert.Thumbprint,
                        Expiry = cert.NotAfter.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")
                    });
                }

                // The inner handler gives HTTP and parsing failures their own log message.
                // HttpWebRequest.GetResponse throws WebException on 4xx and 5xx statuses, so those
                // failures end up here rather than at the status check.
                try
                {

                    var request = (HttpWebRequest)WebRequest.Create(this._digitalIdWebServiceUrl + "/api/CheckIn");

                    request.ContentType = "text/json";
                    request.Method = "POST";

                    // The value is in milliseconds, so the default 60000 waits one minute. A
                    // non-numeric setting makes int.Parse throw, and the call returns false.
                    var timeoutValue = ICDConfigurationManager.GetValueFromSection("DigitalId", "DigitalIdTimeout");

                    if (string.IsNullOrWhiteSpace(timeoutValue))
                    {
                        timeoutValue = "60000";
                        _logger.Info($"DigitalId timeout value not set. Using default value: {timeoutValue}");
                    }

                    request.Timeout = int.Parse(timeoutValue);

                    // Only the first valid certificate, in store enumeration order, authenticates
                    // the connection; the others appear only in the body.
                    request.ClientCertificates.Add(validCertificates.First());

                    // Disposing the writer closes the request stream, which must happen before
                    // GetResponse sends the request.
                    using (var writer = new StreamWriter(request.GetRequestStream()))
                    {
                        var json = JsonConvert.SerializeObject(checkInRequest);

                        writer.Write(json);
                        writer.Flush();
                    }

                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        // Because error statuses already threw, false here only comes from another
                        // success code such as 201 or 204.
                        var isSuccessfull = response.StatusCode == HttpStatusCode.OK;

                        if (isSuccessfull)
                        {
                            _logger.Info("All the client certificates are checked in successfully.");
                        }

                        return isSuccessfull;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"An Exception received from Http Request in certificate CheckIn. Message: {ex.Message}", ex);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"An Exception occured in HandleCheckIn method. Message: {ex.Message}", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// JSON body for the check-in call, serialized by Newtonsoft with the property names as they
    /// stand.
    /// </summary>
    public class CheckInRequest
    {
        public CheckInRequest()
        {
            // Certificates starts as an empty list, so HandleCheckIn can add to it without a null
            // check.
            Certificates = new List<Certificate>();
        }
        public Guid InstallationId { get; set; }        
        public string OperatingSystem { get; set; }
        public string Version { get; set; }
        public List<Certificate> Certificates { get; set; }
    }

    /// <summary>
    /// One entry per valid certificate in a check-in request.
    /// </summary>
    public class Certificate
    {
        public string ProviderNumber { get; set; }
        public string OfficeNumber { get; set; }
        public string SerialNumber { get; set; }
        public string Signature { get; set; }
        public string Expiry { get; set; }
    }

    /// <summary>
    /// Obtains ICD and CCDWS certificates, preferring the store and falling back to the
    /// /api/GetCertificate endpoint. ICD certificates are looked up by issued-to and issued-by
    /// names, and CCDWS certificates by subject only.
    /// </summary>
    public class GetCertificate
    {
        private readonly string _digitalIdWebServiceUrl;
        private readonly Logger _logger;
        private readonly BaseCertificateStore _certificateStore;
        private readonly string _icdCertIssuedTo;
        private readonly string _icdCertIssuedBy;
        private readonly string _ccdwsCertSubject;
        /// <summary>
        /// Number of days before NotAfter at which CheckForRenewal downloads a replacement;
        /// defaults to 30.
        /// </summary>
        private readonly int _certificatePreRenewalDays;
        

        public GetCertificate(
            string digitalIdWebServiceUrl,
            Logger logger,
            BaseCertificateStore certificateStore,
            string icdCertIssuedTo,
            string icdCertIssuedBy,
            string ccdwsCertSubject,
            int certificatePreRenewalDays = 30)
        {
            this._digitalIdWebServiceUrl = digitalIdWebServiceUrl;
            this._logger = logger;
            this._certificateStore = certificateStore;
            this._icdCertIssuedTo = icdCertIssuedTo;
            this._icdCertIssuedBy = icdCertIssuedBy;
            this._ccdwsCertSubject = ccdwsCertSubject;
            this._certificatePreRenewalDays = certificatePreRenewalDays;
        }
        /// <summary>
        /// Returns the store's latest certificate of the type as found, without checking expiry or
        /// private key, or downloads one when the store has none. Returns null for an unknown or
        /// null type and for any download failure.
        /// </summary>
        public X509Certificate2 HandleGetCertificate(string certificateType)
        {
            try
            {
                switch (certificateType.ToUpper())
                {
                    case "ICD":
                        {
                            // The literal type name is sent, so "icd" from the caller is requested
                            // as "ICD".
                            return GetLatestCertificateFromStore(certificateType) ?? InstallNewCertificate("ICD");
                        }
                    case "CCDWS":
                        {
                            return GetLatestCertificateFromStore(certificateType) ?? InstallNewCertificate("CCDWS");
                        }
                    default:
                        {
                            throw new Exception($"Invalid Certificate Type: {certificateType} for HandleGetCertificate call.");
                        }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"An Exception occured in HandleGetCertificate method therefore No new: {certificateType} certificate is added to the Certificate store. Message: {ex.Message}", ex);
                return null;
            }
        }
        /// <summary>
        /// Returns true whenever InstallNewCertificate was called; its result, which is null on
        /// failure, is not checked. A certificate without a private key counts as missing, and it
        /// is replaced only when installIfDoesNotExist is true.
        /// </summary>
        public bool CheckForRenewal(string certificateType, bool installIfDoesNotExist)
        {
            try
            {
                switch (certificateType.ToUpper())
                {
                    case "ICD":
                        {
                            var icdCert = GetLatestCertificateFromStore(certificateType);

                            if (icdCert == null || !icdCert.HasPrivateKey)
                            {
                                if (!installIfDoesNotExist)
                                    return false;
                                
                                InstallNewCertificate(certificateType);
                                return true;
                            }

                            // With the default 30 days, a certificate ending in 45 days returns
                            // false, and one ending in 10 days triggers a download.
                            if (icdCert.NotAfter >= DateTime.UtcNow.AddDays(_certificatePreRenewalDays))
                            {
                                return false;
                            }

                            InstallNewCertificate(certificateType);
                            return true;
                        }
                    case "CCDWS":
                        {
                            // Same rules as the ICD branch, applied to the certificate found by
                            // subject.
                            var ccdwsCert = GetLatestCertificateFromStore(certificateType);

                            if (ccdwsCert == null || !ccdwsCert.HasPrivateKey)
                            {
                                if (!installIfDoesNotExist)
                                    return false;
                                
                                InstallNewCertificate(certificateType);
                                return true;
                            }

                            if (ccdwsCert.NotAfter >= DateTime.UtcNow.AddDays(_certificatePreRenewalDays))
                            {
                                return false;
                            }

                            InstallNewCertificate(certificateType);
                            return true;
                        }
                    default:
                        {
                            throw new Exception($"Invalid Certificate Type: {certificateType} for HandleGetCertificate call.");
                        }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"An Exception occured in CheckForRenewal method therefore No new: {certificateType} certificate is added to the Certificate store during Renewal. Message: {ex.Message}", ex);
                return false;
            }

        }
        /// <summary>
        /// Has no handler of its own, so an unknown type throws to the caller. The two methods
        /// above catch it.
        /// </summary>
        public X509Certificate2 GetLatestCertificateFromStore(string certificateType)
        {
            switch (certificateType.ToUpper())
            {
                case "ICD":
                    {
                        return _certificateStore.GetLatestCertificate(_icdCertIssuedTo, _icdCertIssuedBy);
                    }
                case "CCDWS":
                    {
                        return _certificateStore.GetLatestCertificate(_ccdwsCertSubject);
                    }
                default:
                    {
                        throw new Exception($"Invalid Certificate Type: {certificateType} for HandleGetCertificate call.");
                    }
            }
        }
        /// <summary>
        /// Posts {"CertificateType": type} without a client certificate. The type keeps the
        /// caller's casing, because CheckForRenewal passes its argument through unchanged. Returns
        /// the installed certificate, or null on a non-OK status or any exception, including a
        /// malformed base64 payload or a wrong password.
        /// </summary>
        private X509Certificate2 InstallNewCertificate(string certificateType)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(this._digitalIdWebServiceUrl + "/api/GetCertificate");

                request.ContentType = "text/json";
                request.Method = "POST";

                var timeoutValue = ICDConfigurationManager.GetValueFromSection("DigitalId", "DigitalIdTimeout");

                if (string.IsNullOrWhiteSpace(timeoutValue))
                {
                    timeoutValue = "60000";
                    _logger.Info($"DigitalId timeout value not set. Using default value: {timeoutValue}");
                }

                request.Timeout = int.Parse(timeoutValue);

                var requestBody = new
                {
                    CertificateType = certificateType,
                };

                using (var writer = new StreamWriter(request.GetRequestStream()))
                {
                    var json = JsonConvert.SerializeObject(requestBody);

                    writer.Write(json);
                    writer.Flush();
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        _logger.Info("Received an HttpStatusCode.OK response from DigitalId web service.");

                        string result;

                        using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        {
                            result = reader.ReadToEnd();
                        }
                        var certificateResponse = JsonConvert.DeserializeObject<GetCertificateResponse>(result);
                        var certificateBytes = Convert.FromBase64String(certificateResponse.Certificate);
                        // On Windows the key goes to the user key set and is persisted, so it
                        // outlives this object. Other stores only get an exportable key.
                        var flags = this._certificateStore is WindowsCertificateStore ? 
                            (X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet) : 
                            X509KeyStorageFlags.Exportable;

                        var cert = new X509Certificate2(certificateBytes, certificateResponse.Password, flags);


                        // The store receives the certificate before it is returned, so a later
                        // GetLatestCertificateFromStore call can find it.
                        _certificateStore.AddCertificate(cert, overwriteExisting: true);

                        _logger.Info($"Received: {certificateType} certificate installed in certificate store successfully.");

                        return cert;
                    }
                    else
                    {
                        _logger.Warn($"Received Http Status Code: {response.StatusCode} response from DigitalId web service therefore {certificateType} is not added to the Certificate store");
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"An Exception occured in InstallNewCertificate method therefore No new: {certificateType} certificate is added to the Certificate store. Message: {ex.Message}", ex);
                return null;
            }
        }
        
    }
    /// <summary>
    /// Response of /api/GetCertificate: Certificate is the base64 certificate with its key, and
    /// Password opens it.
    /// </summary>
    class GetCertificateResponse
    {
        public string Certificate { get; set; }
        public string Password { get; set; }
    }
}
