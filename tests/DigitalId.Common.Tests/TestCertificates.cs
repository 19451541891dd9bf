using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DigitalId.Common.Tests;

public static class TestCertificates
{
    /// <summary>
    /// A certificate with its private key, under the issuer name given but signed with a key of its own.
    /// </summary>
    public static X509Certificate2 Create(string subject, string issuer, DateTimeOffset notAfter)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.Create(new X500DistinguishedName(issuer), X509SignatureGenerator.CreateForRSA(key, RSASignaturePadding.Pkcs1), notAfter.AddYears(-1), notAfter, RandomNumberGenerator.GetBytes(8));
        return WithKey(certificate, key);
    }

    public static X509Certificate2 WithKey(X509Certificate2 certificate, RSA key)
    {
        using var withKey = certificate.CopyWithPrivateKey(key);
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null, X509KeyStorageFlags.Exportable);
    }
}
