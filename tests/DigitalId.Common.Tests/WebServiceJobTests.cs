/*
 * Runs the certificate jobs against a web service built in process: WebServiceFixture starts it
 * once for the test class on a free loopback port with a temporary data folder, fixed settings and
 * one access code, and writes an ini that each test's constructor loads. xUnit makes a new class
 * instance for each test, so each test gets a fresh PKCS#12 keystore behind a
 * JavaCertificateStore. Certificates the service would have issued are made directly with the
 * fixture's CertificateAuthority over the same data folder, and results are read back from the
 * keystore, the service's check-in log and keytool.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DigitalId.CSRGenerator;
using DigitalIdWebService;
using ITRANS2.Core.Certificate;
using Microsoft.AspNetCore.Builder;
using Xunit;
using ZENLELIX.Common.Logging;

namespace DigitalId.Common.Tests;

/// <summary>
/// The DigitalId web service stand-in on a free port, with a data folder of its own.
/// </summary>
public sealed class WebServiceFixture : IDisposable
{
    private readonly WebApplication _app;
    public string DataFolder { get; } = Directory.CreateTempSubdirectory().FullName;
    public string Url { get; }
    public string Ini { get; }
    public CertificateAuthority Authority { get; }

    public WebServiceFixture()
    {
        // Port 0 has the operating system pick a free port, which is read and then released so the
        // service can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // TEST-CODE maps to the subject the access-code test expects, and IcdIssuedTo, IcdIssuedBy
        // and CcdwsSubject match the values GetCertificate is given below.
        _app = WebService.Build([$"--Port={port}", $"--DataFolder={DataFolder}", "--CertificateValidityDays=365", "--IcdIssuedTo=ICD", "--IcdIssuedBy=ICD CA",
            "--CcdwsSubject=CN=CCDWS", "--AccessCodes:TEST-CODE=CN=Test Doctor, OU=123456, O=0001"]);
        // Blocks until the service has started, since a constructor cannot await.
        _app.StartAsync().GetAwaiter().GetResult();
        Url = $"https://localhost:{port}";
        Authority = new CertificateAuthority(DataFolder);
        Ini = Path.Combine(DataFolder, "test.ini");
        File.WriteAllText(Ini, "[DigitalId]\nDigitalIdTimeout=30000\n");

        // The client trusts the stand-in's root, as the README's trust step makes the machine do.
        ServicePointManager.ServerCertificateValidationCallback = (_, certificate, _, _) =>
        {
            using var chain = new X509Chain();
            // CustomRootTrust makes the chain accept only Authority.Root as its root, ignoring the
            // system's roots; revocation is not checked.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(Authority.Root);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // The callback returns true only when the presented certificate chains up to that
            // root.
            return chain.Build(new X509Certificate2(certificate!));
        };
    }

    /// <summary>
    /// Stops the service once all tests of the class have run.
    /// </summary>
    public void Dispose() => _app.StopAsync().GetAwaiter().GetResult();
}

public class WebServiceJobTests : IClassFixture<WebServiceFixture>
{
    /// <summary>
    /// Static, so every test and every job built here reports the same installation id.
    /// </summary>
    private static readonly Guid InstallationId = Guid.NewGuid();
    private readonly WebServiceFixture _service;
    /// <summary>
    /// A new folder for each test instance, so each test starts with an empty keystore.
    /// </summary>
    private readonly string _keystore = Path.Combine(Directory.CreateTempSubdirectory().FullName, "keystore.p12");
    private readonly JavaCertificateStore _store;
    private readonly Logger _logger;

    public WebServiceJobTests(WebServiceFixture service)
    {
        _service = service;
        // Points the static configuration at the fixture's ini before any job is built.
        ICDConfigurationManager.Init(service.Ini);
        _store = new JavaCertificateStore(_keystore, "changeit");
        _logger = new Logger("tests", Path.GetDirectoryName(_keystore)!, 1, false, 10);
    }

    /// <summary>
    /// SelteTorCA is the issuer name the tests expect on provider certificates the service signs.
    /// </summary>
    private GetNewDigitalId NewDigitalId() => new(InstallationId, _service.Url, "SelteTorCA", _logger, _store);

    /// <summary>
    /// The 30-day default window is also passed explicitly in the renewal test, beside a 400-day
    /// one.
    /// </summary>
    private GetCertificate GetCertificate(int preRenewalDays = 30) => new(_service.Url, _logger, _store, "ICD", "ICD CA", "CN=CCDWS", preRenewalDays);

    private X509Certificate2 IssuedByService(string subject, int days)
    {
        using var key = RSA.Create(2048);
        // Signs the subject's new public key under the fixture's intermediate for the given number
        // of days with the usage OID passed; WithKey then attaches the private key, since the
        // certificate alone has none.
        using var certificate = _service.Authority.Issue(new X500DistinguishedName(subject), new PublicKey(key), _service.Authority.Intermediate.SubjectName, TimeSpan.FromDays(days), "1.3.6.1.5.5.7.3.2");
        return TestCertificates.WithKey(certificate, key);
    }

    private List<X509Certificate2> Stored()
    {
        // Reloads first, so the list shows the keystore as the jobs left it.
        _store.ReloadAllCertificates();
        return _store.Certificates;
    }

    [Fact]
    public void CheckInNeedsAClientCertificateOfTheService()
    {
        // Carries the provider issuer name but is signed with a key of its own, so the service is
        // expected to refuse it.
        var forged = TestCertificates.Create("CN=Forged Doctor, OU=444444, O=0004", "CN=SelteTorCA", DateTimeOffset.Now.AddDays(100));
        _store.AddCertificate(forged, false);
        var checkIn = new CheckIn(InstallationId, _service.Url, "SelteTorCA", _logger, _store);

        // Fails while only the forged certificate is stored; once one issued by the service's
        // authority replaces it, check-in succeeds and is recorded with the installation id and
        // provider number 555555.
        Assert.False(checkIn.HandleCheckIn());

        _store.DeleteCertificate(forged);
        _store.AddCertificate(IssuedByService("CN=Test Doctor, OU=555555, O=0005", 100), false);

        Assert.True(checkIn.HandleCheckIn());
        var recorded = File.ReadAllText(Path.Combine(_service.DataFolder, "checkins.jsonl"));
        Assert.Contains(InstallationId.ToString(), recorded);
        Assert.Contains("555555", recorded);
    }

    [Theory]
    [InlineData("ICD", "CN=ICD", "CN=ICD CA")]
    [InlineData("ccdws", "CN=CCDWS", "CN=SelteTorCA")]
    public void GetCertificateInstallsOnceThenReturnsTheStoredOne(string type, string subject, string issuer)
    {
        // A second call must return the same thumbprint and the keystore must hold one keyed
        // certificate of that subject, so a stored certificate is reused rather than requested
        // again.
        var installed = GetCertificate().HandleGetCertificate(type);

        Assert.NotNull(installed);
        Assert.Equal(subject, installed.Subject);
        Assert.Equal(issuer, installed.Issuer);
        Assert.Equal(installed.Thumbprint, GetCertificate().HandleGetCertificate(type)!.Thumbprint);
        Assert.Single(Stored(), c => c.Subject == subject && c.HasPrivateKey);
    }

    [Fact]
    public void CheckForRenewalRenewsOnlyInsideThePreRenewalWindow()
    {
        // With nothing stored, no certificate is installed unless installIfDoesNotExist is true,
        // and then exactly one ICD certificate is.
        Assert.False(GetCertificate().CheckForRenewal("ICD", installIfDoesNotExist: false));
        Assert.Empty(Stored());

        Assert.True(GetCertificate().CheckForRenewal("ICD", installIfDoesNotExist: true));
        Assert.Single(Stored(), c => c.Subject == "CN=ICD");

        // The service is started with 365 validity days, so a 30-day window does not reach the new
        // certificate's expiry and nothing is renewed, while a 400-day window does and adds a
        // second ICD certificate beside the first.
        Assert.False(GetCertificate(preRenewalDays: 30).CheckForRenewal("ICD", false));
        Assert.Single(Stored(), c => c.Subject == "CN=ICD");

        Assert.True(GetCertificate(preRenewalDays: 400).CheckForRenewal("ICD", false));
        Assert.Equal(2, Stored().Count(c => c.Subject == "CN=ICD"));
    }

    [Fact]
    public void NewDigitalIdWithAccessCodeInstallsTheSignedKeyAndItsAuthorities()
    {
        // The access code maps to CN=Test Doctor, OU=123456, O=0001, so the only keyed certificate
        // stored must have that subject and issuer, with the CA and root certificates stored
        // beside it.
        Assert.True(NewDigitalId().HandleGetNewDigitalId("TEST-CODE", new CertificateRequestGenerator(), "tests"));

        var stored = Stored();
        var provider = Assert.Single(stored, c => c.HasPrivateKey);
        Assert.Equal("CN=Test Doctor, OU=123456, O=0001", provider.Subject);
        Assert.Equal("CN=SelteTorCA", provider.Issuer);
        Assert.Contains(stored, c => c.Subject == "CN=SelteTorCA");
        Assert.Contains(stored, c => c.Subject == "CN=SelteTorROOTCA");
        // keytool -list prints each entry's alias followed by a comma, so this looks for an alias
        // ending in the provider and office numbers joined by a hyphen.
        var keytool = Process.Start(new ProcessStartInfo("keytool", $"-list -keystore {_keystore} -storepass changeit") { RedirectStandardOutput = true })!;
        Assert.Contains("123456-0001, ", keytool.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void NewDigitalIdWithAWrongAccessCodeInstallsNothing()
    {
        Assert.False(NewDigitalId().HandleGetNewDigitalId("WRONG-CODE", new CertificateRequestGenerator(), "tests"));

        // A rejected code must leave no certificate issued under a SelteTor name in the keystore.
        Assert.DoesNotContain(Stored(), c => c.Issuer.StartsWith("CN=SelteTor"));
    }

    [Fact]
    public void NewDigitalIdWithoutAccessCodeRenewsOnlyCertificatesNearExpiry()
    {
        _store.AddCertificate(IssuedByService("CN=Soon Doctor, OU=222222, O=0002", 10), false);
        _store.AddCertificate(IssuedByService("CN=Later Doctor, OU=333333, O=0003", 200), false);
        // Its numbers run together read as those of the soon expiring one, but it is another provider and office.
        _store.AddCertificate(IssuedByService("CN=Near Doctor, OU=22222, O=20002", 200), false);

        // Only the certificate expiring in 10 days is renewed, leaving two keyed certificates with
        // OU=222222 and one with OU=333333.
        Assert.True(NewDigitalId().HandleGetNewDigitalId(new CertificateRequestGenerator(), "tests"));

        var stored = Stored();
        Assert.Equal(2, stored.Count(c => c.HasPrivateKey && c.Subject.Contains("OU=222222")));
        Assert.Single(stored, c => c.HasPrivateKey && c.Subject.Contains("OU=333333"));
    }
}
