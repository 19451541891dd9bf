// The library's example: reads DigitalIdCommonExample.ini from the current folder through ICDConfigurationManager,
// creates the store it names and the request generator, runs one of the library's jobs and prints what it returned.
using System.Security.Cryptography.X509Certificates;
using DigitalId.Common;
using DigitalId.CSRGenerator;
using ITRANS2.Core.Certificate;
using ZENLELIX.Common.Logging;

// Must run before any setting is read. An unreadable file ends the program with exit code 2.
ICDConfigurationManager.Init("DigitalIdCommonExample.ini");
if (ICDConfigurationManager.InvalidIniFile)
{
    Console.Error.WriteLine("DigitalIdCommonExample.ini can't be read: " + ICDConfigurationManager.ParserException.Message);
    return 2;
}

string Setting(string key) => ICDConfigurationManager.GetValueFromSection("DigitalId", key);
var logger = new Logger("DigitalIdCommonExample", ICDConfigurationManager.GetValueOrDefault("Log", "LogFolder", "Logs"), 7, false, 10);
// Only the exact value "Windows" picks the Windows store. Any other Kind opens a Java keystore
// from KeystorePath and KeystorePassword.
BaseCertificateStore store = ICDConfigurationManager.GetValueFromSection("Store", "Kind") == "Windows"
    ? new WindowsCertificateStore("My", StoreLocation.CurrentUser, logger)
    : new JavaCertificateStore(ICDConfigurationManager.GetValueFromSection("Store", "KeystorePath"), ICDConfigurationManager.GetValueFromSection("Store", "KeystorePassword"));
// Guid.Parse throws on a malformed InstallationId, which ends the program before any job runs.
var installationId = Guid.Parse(Setting("InstallationId"));
// The same pre-renewal day count goes to both GetCertificate and GetNewDigitalId.
var preRenewalDays = ICDConfigurationManager.GetValueOrDefault("DigitalId", "CertificatePreRenewalDays", 30);
var getCertificate = new GetCertificate(Setting("DigitalIdWebServiceUrl"), logger, store, Setting("IcdCertIssuedTo"), Setting("IcdCertIssuedBy"), Setting("CcdwsCertSubject"), preRenewalDays);
var getNewDigitalId = new GetNewDigitalId(installationId, Setting("DigitalIdWebServiceUrl"), Setting("ProviderCertIssuedBy"), logger, store, preRenewalDays);
var generator = new CertificateRequestGenerator();

// The first argument picks the job, and the guarded arms also check the argument count. For
// example, "get-certificate" alone falls to the default arm, giving null and the usage text. With
// "check-renewal ICD install" the install flag is true, and any other third word gives false.
object result = args.FirstOrDefault() switch
{
    "checkin" => new CheckIn(installationId, Setting("DigitalIdWebServiceUrl"), Setting("ProviderCertIssuedBy"), logger, store).HandleCheckIn(),
    "remove-expired" => new CheckIn(installationId, Setting("DigitalIdWebServiceUrl"), Setting("ProviderCertIssuedBy"), logger, store).HandleExpiredCertificatesRemoval(),
    "get-certificate" when args.Length == 2 => getCertificate.HandleGetCertificate(args[1])?.Subject ?? "no certificate",
    "check-renewal" when args.Length >= 2 => getCertificate.CheckForRenewal(args[1], args.ElementAtOrDefault(2) == "install"),
    "new-digital-id" when args.Length == 2 => getNewDigitalId.HandleGetNewDigitalId(args[1], generator, "DigitalIdCommonExample"),
    "renew-all" => getNewDigitalId.HandleGetNewDigitalId(generator, "DigitalIdCommonExample"),
    _ => null
};

// A null result, as from the default arm, prints the usage and exits with 2.
if (result == null)
{
    Console.Error.WriteLine("usage: checkin | remove-expired | get-certificate ICD|CCDWS | check-renewal ICD|CCDWS [install] | new-digital-id ACCESSCODE | renew-all");
    return 2;
}

// Whatever the job returned is printed through its ToString.
Console.WriteLine(result);
return 0;
