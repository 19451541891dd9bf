/*
 * Checks that expired-certificate removal through CheckIn, run once against a
 * WindowsCertificateStore and once against a JavaCertificateStore, deletes the expired provider
 * certificate, keeps a valid one and a non-provider one, and returns false on a second run. The
 * three certificates are added before the try block and deleted in its finally, so the store is
 * cleaned up even when an assertion fails.
 */
using System.Security.Cryptography.X509Certificates;
using ITRANS2.Core.Certificate;
using Xunit;
using ZENLELIX.Common.Logging;

namespace DigitalId.Common.Tests;

public class CertificateRemovalTests
{
    [Theory]
    [InlineData("Windows")]
    [InlineData("Java")]
    public void RemovesOnlyExpiredProviderCertificates(string storeKind)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var logger = new Logger("tests", folder, 1, false, 10);
        // An issuer of this run alone, so that no certificate of the user's own is picked.
        var issuer = "Removal Test CA " + Guid.NewGuid();
        BaseCertificateStore store = storeKind == "Windows"
            ? new WindowsCertificateStore("My", StoreLocation.CurrentUser, logger)
            : new JavaCertificateStore(Path.Combine(folder, "keystore.p12"), "changeit");
        var expired = TestCertificates.Create("CN=Old Doctor, OU=111111, O=0001", "CN=" + issuer, DateTimeOffset.Now.AddDays(-3));
        var valid = TestCertificates.Create("CN=New Doctor, OU=111111, O=0001", "CN=" + issuer, DateTimeOffset.Now.AddDays(100));
        // Expired like the first, but its subject has no OU or O part, so it must survive the
        // removal.
        var notProvider = TestCertificates.Create("CN=Other", "CN=" + issuer, DateTimeOffset.Now.AddDays(-3));
        foreach (var certificate in new[] { expired, valid, notProvider })
            store.AddCertificate(certificate, false);

        try
        {
            var checkIn = new CheckIn(Guid.NewGuid(), "https://localhost:1", issuer, logger, store);

            Assert.True(checkIn.HandleExpiredCertificatesRemoval());
            store.ReloadAllCertificates();
            var left = store.Certificates.Select(c => c.Thumbprint).ToList();
            Assert.DoesNotContain(expired.Thumbprint, left);
            Assert.Contains(valid.Thumbprint, left);
            Assert.Contains(notProvider.Thumbprint, left);
            // The first run removed the only expired provider certificate, so a second run is
            // expected to return false.
            Assert.False(checkIn.HandleExpiredCertificatesRemoval());
        }
        finally
        {
            foreach (var certificate in new[] { expired, valid, notProvider })
                store.DeleteCertificate(certificate);
        }
    }
}
