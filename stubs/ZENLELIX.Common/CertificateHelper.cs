// Stand-in for the maker's ZENLELIX.Common.CertificateHelper, which can't be had (see stubs/README.md):
// reads a provider certificate's details from the subject layout "CN=<name>, OU=<provider number>, O=<office number>".
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace ZENLELIX.Common
{
    public class CertificateDetail
    {
        public string Name { get; set; }
        public string ProviderNumber { get; set; }
        public string OfficeNumber { get; set; }
        public string SerialNumber { get; set; }
        public DateTime Expiry { get; set; }
    }

    public static class CertificateHelper
    {
        public static CertificateDetail GetCertificateDetails(X509Certificate2 certificate)
        {
            // One relative name a line, e.g. "CN=Jane Doe"; a part the subject lacks stays blank.
            var parts = certificate.SubjectName.Format(true).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            string Part(string key) => parts.Select(p => p.Trim()).Where(p => p.StartsWith(key + "=")).Select(p => p.Substring(key.Length + 1)).FirstOrDefault() ?? "";

            return new CertificateDetail
            {
                Name = Part("CN"),
                ProviderNumber = Part("OU"),
                OfficeNumber = Part("O"),
                SerialNumber = certificate.SerialNumber,
                Expiry = certificate.NotAfter
            };
        }
    }
}
