/*
 * Tests the updater against the current user's personal certificate store through
 * WindowsCertificateStore, under mono: listing provider certificates with their status, removing
 * expired and unused ones, reporting a failed renewal, the prerequisite check, and the language of
 * the texts. A static constructor writes the ini, initializes ICDConfigurationManager and sets
 * Program.Logger once for all tests, and each certificate a test adds goes into _added so Dispose
 * deletes it after that test. Certificates carry an issuer name of this run, which the listing
 * filters on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using DigitalId.Common;
using ITRANS2.Core.Certificate;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;
using ZENLELIX.Common.Logging;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DigitalIdUpdater.Tests
{
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Holds the ini, the tests' log file and the per-language program copies.
        /// </summary>
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "DigitalIdUpdater.Tests." + Guid.NewGuid());
        // An issuer of this run alone, so that no certificate of the user's own is listed or removed.
        private static readonly string Issuer = "Updater Test CA " + Guid.NewGuid();
        /// <summary>
        /// Written into the ini as yyyyMMdd; the expected statuses follow from a certificate's
        /// expiry against it, e.g. a year before it gives Needs replacing and a year after gives
        /// Good.
        /// </summary>
        private static readonly DateTime CutOff = new DateTime(2030, 1, 1);
        /// <summary>
        /// Every certificate Add puts into the store, for Dispose to delete.
        /// </summary>
        private readonly List<X509Certificate2> _added = new List<X509Certificate2>();
        private readonly WindowsCertificateStore _store;

        static UpdaterTests()
        {
            // As Program.Main joins them: the ini first, then the logger; the cut-off date is read once.
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "DigitalIdUpdater.ini"), Ini("EN"));
            ICDConfigurationManager.Init(Path.Combine(Folder, "DigitalIdUpdater.ini"));
            Program.Logger = new Logger("tests", Folder, 1, false, 10);
        }

        public UpdaterTests()
        {
            // xUnit makes a new instance of the class for each test, so each test gets its own
            // store object and _added list.
            _store = new WindowsCertificateStore("My", StoreLocation.CurrentUser, Program.Logger);
        }

        public void Dispose()
        {
            // Runs after each test, even a failed one, so the user's store keeps none of these
            // certificates.
            foreach (var certificate in _added)
                _store.DeleteCertificate(certificate);
        }

        /// <summary>
        /// Gives the updater its language and cut-off, the log settings, and DigitalId settings
        /// with the web service at localhost port 1, this run's issuer and a new InstallationId on
        /// each call.
        /// </summary>
        private static string Ini(string language) =>
            $"[DigitalIdUpdater]\nLanguage={language}\nCertificateExpiryCutOff={CutOff:yyyyMMdd}\n[Log]\nLoggerName=updater\nLogFolder={Folder}\n" +
            $"[DigitalId]\nDigitalIdTimeout=5000\nDigitalIdWebServiceUrl=https://localhost:1\nInstallationId={Guid.NewGuid()}\nProviderCertIssuedBy={Issuer}\n";

        /// <summary>
        /// Adds a certificate with its private key to the user's store, built with BouncyCastle (mono has no CertificateRequest).
        /// </summary>
        private X509Certificate2 Add(string subject, DateTime notAfter, string issuer = null)
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            // Mono's store hands a stored key to BoringSSL with its numbers padded to full length, and BoringSSL refuses
            // a number that then starts with a zero byte: such a key would come back without its private part.
            AsymmetricCipherKeyPair keys;
            // A 2048-bit exponent padded to 256 bytes starts with a zero byte exactly when its bit
            // length is 2040 or less, and the 1024-bit DP, DQ and QInv padded to 128 bytes do so
            // at 1016 or less, so keys are drawn again until none of the four does.
            do keys = generator.GenerateKeyPair();
            while (!(keys.Private is RsaPrivateCrtKeyParameters key && key.Exponent.BitLength > 2040 && new[] { key.DP, key.DQ, key.QInv }.All(n => n.BitLength > 1016)));
            var certificateGenerator = new X509V3CertificateGenerator();
            certificateGenerator.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            // The issuer defaults to this run's issuer; another name gives a certificate the
            // listing must leave out.
            certificateGenerator.SetIssuerDN(new X509Name("CN=" + (issuer ?? Issuer)));
            certificateGenerator.SetSubjectDN(new X509Name(subject));
            // Valid from three years before the given expiry, so a notAfter in the past gives an
            // already expired certificate.
            certificateGenerator.SetNotBefore(notAfter.AddYears(-3));
            certificateGenerator.SetNotAfter(notAfter);
            certificateGenerator.SetPublicKey(keys.Public);
            // Signed with its own key: only the issuer name ties it to the issuer.
            var certificate = certificateGenerator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private));

            var pkcs12 = new Pkcs12StoreBuilder().Build();
            // The key entry bundles the private key with its certificate, so the loaded
            // X509Certificate2 has HasPrivateKey set.
            pkcs12.SetKeyEntry("key", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
            using (var stream = new MemoryStream())
            {
                pkcs12.Save(stream, "test".ToCharArray(), new SecureRandom());
                // Exportable is needed because WindowsCertificateStore exports the private key's
                // parameters under mono to put them into a key container.
                var added = new X509Certificate2(stream.ToArray(), "test", X509KeyStorageFlags.Exportable);
                // With overwriteExisting false, a certificate whose thumbprint is already in the
                // store is not added again.
                _store.AddCertificate(added, false);
                _added.Add(added);
                return added;
            }
        }

        /// <summary>
        /// Lists the user's My store through CertificateStoreHelper, limited to this run's issuer.
        /// </summary>
        private static List<CertificateWithRenewalDetail> List() =>
            new CertificateStoreHelper("My", StoreLocation.CurrentUser, Issuer, Program.Logger).GetUserCertificatesWithRenewalDetail();

        [Fact]
        public void ListsEachProviderCertificateWithItsStatus()
        {
            // With the cut-off on 2030-01-01: one certificate expired ten days ago; provider
            // 100002 in office 0002 has two, of which the later one, still before the cut-off,
            // needs replacing and the older one is unused; one expires after the cut-off; one is
            // under another issuer.
            var expired = Add("CN=Expired Doctor, OU=100001, O=0001", DateTime.UtcNow.AddDays(-10));
            var needsReplacing = Add("CN=Latest Doctor, OU=100002, O=0002", CutOff.AddYears(-1));
            var unused = Add("CN=Older Doctor, OU=100002, O=0002", CutOff.AddYears(-2));
            // Its numbers run together read as those of the two above, but it is another provider and office.
            var otherOffice = Add("CN=Near Doctor, OU=1000020, O=002", CutOff.AddYears(-1).AddDays(1));
            var good = Add("CN=Good Doctor, OU=100003, O=0003", CutOff.AddYears(1));
            var otherIssuer = Add("CN=Other Doctor, OU=100004, O=0004", CutOff.AddYears(-1), "Another CA");

            // Keyed by thumbprint so each expected certificate can be looked up; ToDictionary
            // throws on a repeated thumbprint.
            var listed = List().ToDictionary(c => c.Certificate.Thumbprint);

            // Five of the six added certificates: the one under Another CA is left out.
            Assert.Equal(5, listed.Count);
            Assert.DoesNotContain(otherIssuer.Thumbprint, listed.Keys);
            Assert.True(listed.Values.All(c => c.Certificate.HasPrivateKey));
            Assert.Equal(("Expired", false, true), Status(listed[expired.Thumbprint]));
            Assert.Equal(("Needs replacing", true, false), Status(listed[needsReplacing.Thumbprint]));
            Assert.Equal(("Unused", false, true), Status(listed[unused.Thumbprint]));
            // As the only certificate of its own provider and office, it needs replacing rather
            // than counting as unused.
            Assert.Equal(("Needs replacing", true, false), Status(listed[otherOffice.Thumbprint]));
            Assert.Equal(("Good", false, false), Status(listed[good.Thumbprint]));
            // The display name is Dr. and the common name, then the OU and O numbers joined by a
            // hyphen.
            Assert.Equal("Dr. Latest Doctor 100002-0002", listed[needsReplacing.Thumbprint].CertName);
        }

        private static (string, bool, bool) Status(CertificateWithRenewalDetail certificate) =>
            (certificate.Status, certificate.RenewalNeeded, certificate.ReadyToBeRemoved);

        [Fact]
        public void RemoveWorkRemovesExpiredAndUnusedCertificates()
        {
            var expired = Add("CN=Expired Doctor, OU=200001, O=0001", DateTime.UtcNow.AddDays(-10));
            var unused = Add("CN=Older Doctor, OU=200002, O=0002", CutOff.AddYears(-2));
            var good = Add("CN=Good Doctor, OU=200002, O=0002", CutOff.AddYears(1));

            // Passes only the entries ready to be removed: the expired certificate and the unused
            // older one.
            var report = new DigitalIdUpdater().RemoveCertificates(List().Where(c => c.ReadyToBeRemoved).ToList(), null);

            // Both removals pass, so 2 of 2 are complete at 100 percent, and only the good
            // certificate of provider 200002 is listed afterwards.
            Assert.Equal((2, 2, 0, 100), (report.ProcessComplete, report.Passed, report.Failed, report.PercentComplete));
            Assert.Equal(new[] { good.Thumbprint }, List().Select(c => c.Certificate.Thumbprint));
        }

        [Fact]
        public void ReplaceWorkReportsACertificateThatFailedToRenew()
        {
            var needsReplacing = Add("CN=Latest Doctor, OU=300001, O=0001", CutOff.AddYears(-1));

            // The ini points the web service at localhost port 1 and the test expects the renewal
            // to fail there; the report names the certificate by its display name and the old
            // certificate stays in the store.
            var report = new DigitalIdUpdater().ReplaceCertificates(List().Where(c => c.RenewalNeeded).ToList(), null);

            Assert.Equal((1, 0, 1), (report.ProcessComplete, report.Passed, report.Failed));
            Assert.Equal(new[] { "Dr. Latest Doctor 300001-0001" }, report.FailedProviderCertificates);
            Assert.Equal(needsReplacing.Thumbprint, List().Single().Certificate.Thumbprint);
        }

        [Fact]
        public void PrerequisiteCheckThatThrowsCountsAsMissing()
        {
            // Under mono ServiceController.GetServices throws NotImplementedException.
            Assert.False(new DigitalIdUpdater().PrerequisitesInstalled());
            // The failure is logged to the tests' log file; Single requires that Folder holds
            // exactly one tests_ file.
            Assert.Contains("An exception occurred while checking for iCA and CCDWS", File.ReadAllText(Directory.GetFiles(Folder, "tests_*.log").Single()));
        }

        [Fact]
        public void FrenchCanadianSystemCultureShowsFrenchTexts()
        {
            // A domain of its own, so that Localization reads the culture afresh, as at the program's start.
            var domain = AppDomain.CreateDomain("fr-CA", null, AppDomain.CurrentDomain.SetupInformation);
            // DoCallBack runs the lambda inside the new domain, and the text comes back through
            // the domain's data slot, read with GetData.
            domain.DoCallBack(() =>
            {
                var before = Thread.CurrentThread.CurrentUICulture;
                // The culture as the system hands it over: its own instance, not the cached one.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-CA");
                AppDomain.CurrentDomain.SetData("Expired", Localization.GetString("Expired"));
                // Restores the thread's culture before the callback returns.
                Thread.CurrentThread.CurrentUICulture = before;
            });
            Assert.Equal("Expiré", domain.GetData("Expired"));
            AppDomain.Unload(domain);
        }

        /// <summary>
        /// Upper-case FR brings the French warning and lower-case fr the English one, so the
        /// language setting is matched with its case.
        /// </summary>
        [Theory]
        [InlineData("FR", "Message shown: Avertissement: Il semble")]
        [InlineData("fr", "Message shown: Warning: Seems like")]
        public void ProgramShowsTheTextsOfTheLanguageSet(string language, string expected)
        {
            // The program as it is started: DigitalIdUpdater.exe with its ini beside it, until its first message shows.
            var folder = Directory.CreateDirectory(Path.Combine(Folder, language + Guid.NewGuid())).FullName;
            // Copies every file of the test output folder into the new folder, so
            // DigitalIdUpdater.exe finds its libraries and the ini written next.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            // Replace points LogFolder at the new folder, so the program's updater_ log lands
            // where the loop below reads it.
            File.WriteAllText(Path.Combine(folder, "DigitalIdUpdater.ini"), Ini(language).Replace(Folder, folder));

            using (var program = Process.Start(new ProcessStartInfo("mono", "DigitalIdUpdater.exe") { WorkingDirectory = folder, UseShellExecute = false }))
            {
                var log = "";
                var stopwatch = Stopwatch.StartNew();
                // Polls every half second for up to 60 seconds for a logged Message shown line;
                // the program is then killed and the folder deleted before the log text is
                // checked.
                while (!log.Contains("Message shown") && stopwatch.Elapsed < TimeSpan.FromSeconds(60))
                {
                    System.Threading.Thread.Sleep(500);
                    // Concatenates every updater_ log file in the folder.
                    log = string.Concat(Directory.GetFiles(folder, "updater_*.log").Select(f => File.ReadAllText(f)));
                }

                program.Kill();
                program.WaitForExit();
                Directory.Delete(folder, true);
                Assert.Contains(expected, log);
            }
        }
    }
}
