using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace DigitalId.CSRGenerator
{
    /// <summary>
    /// Makes the key pair and certificate signing request that a new digital id is issued for.
    /// </summary>
    public interface ICertificateRequestGenerator
    {
        /// <summary>
        /// Generates a new key pair and a PKCS#10 request for it.
        /// </summary>
        /// <param name="rsaKeyPair">The new key pair, which the issued certificate is joined to.</param>
        /// <returns>The request as PEM text.</returns>
        string GenerateCertificateRequest(out RSACryptoServiceProvider rsaKeyPair);
    }

    /// <summary>
    /// A 2048-bit RSA key pair and a SHA-256 signed request, built with BouncyCastle. The service gives the
    /// certificate its subject, so the request's own subject is only a placeholder.
    /// </summary>
    public class CertificateRequestGenerator : ICertificateRequestGenerator
    {
        public string GenerateCertificateRequest(out RSACryptoServiceProvider rsaKeyPair)
        {
            rsaKeyPair = new RSACryptoServiceProvider(2048);
            var keyPair = DotNetUtilities.GetRsaKeyPair(rsaKeyPair.ExportParameters(true));
            var request = new Pkcs10CertificationRequest("SHA256WITHRSA", new X509Name("CN=DigitalId"), keyPair.Public, new DerSet(), keyPair.Private);

            using (var writer = new StringWriter())
            {
                var pemWriter = new PemWriter(writer);
                pemWriter.WriteObject(request);
                pemWriter.Writer.Flush();
                return writer.ToString();
            }
        }
    }
}
