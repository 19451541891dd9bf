/*
 * Generates a certificate request and checks that it loads as a PEM PKCS#10 request for SHA-256
 * and carries the public modulus of the 2048-bit RSA key pair handed back through the out
 * parameter.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DigitalId.CSRGenerator;
using Xunit;

namespace DigitalId.Common.Tests;

public class CertificateRequestGeneratorTests
{
    [Fact]
    public void RequestIsASignedPkcs10RequestForTheNewKeyPair()
    {
        var pem = new CertificateRequestGenerator().GenerateCertificateRequest(out var keyPair);

        // LoadSigningRequest checks the request's signature too.
        var request = CertificateRequest.LoadSigningRequestPem(pem, HashAlgorithmName.SHA256);
        Assert.Equal(2048, keyPair.KeySize);
        Assert.Equal(keyPair.ExportParameters(false).Modulus, request.PublicKey.GetRSAPublicKey()!.ExportParameters(false).Modulus);
    }
}
