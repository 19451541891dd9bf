// Stand-in for the DigitalId web service, which can't be had (see stubs/README.md): a small working replacement
// that keeps its own certificate authority in its data folder and issues, hands out and records certificates for
// the library's calls. Provider certificates carry the subject layout "CN=<name>, OU=<provider number>, O=<office number>".
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Server.Kestrel.Https;

namespace DigitalIdWebService;

public record GetNewDigitalIdRequest(Guid InstallationId, string? AccessCode, string CertificateRequest);

public record GetCertificateRequest(string CertificateType);

public static class WebService
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Builds the service from appsettings.json, overridden by the command line (for example --Port=5443).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var settings = builder.Configuration;
        var authority = new CertificateAuthority(Path.GetFullPath(settings["DataFolder"]!, Environment.CurrentDirectory));

        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(settings.GetValue<int>("Port"), listen => listen.UseHttps(https =>
        {
            https.ServerCertificate = authority.Server;
            https.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
            https.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
            // The endpoints themselves decide which client certificates they accept.
            https.AllowAnyClientCertificate();
        })));

        var app = builder.Build();
        var validity = TimeSpan.FromDays(settings.GetValue<int>("CertificateValidityDays"));

        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.TryGetValue("SourceApplication", out var source))
                app.Logger.LogInformation("{Path} called from {SourceApplication}", context.Request.Path, source.ToString());
            await next();
        });

        app.MapPost("/api/GetNewDigitalId", async (HttpContext context) =>
        {
            var request = await JsonSerializer.DeserializeAsync<GetNewDigitalIdRequest>(context.Request.Body);
            var client = context.Connection.ClientCertificate;
            X500DistinguishedName subject;
            if (!string.IsNullOrWhiteSpace(request!.AccessCode))
            {
                var identity = settings[$"AccessCodes:{request.AccessCode}"];
                if (identity == null)
                {
                    app.Logger.LogWarning("GetNewDigitalId refused: unknown access code");
                    return Results.Unauthorized();
                }
                subject = new X500DistinguishedName(identity);
            }
            else if (authority.IsIssued(client))
            {
                subject = client!.SubjectName;
            }
            else
            {
                app.Logger.LogWarning("GetNewDigitalId refused: no client certificate of this service");
                return Results.Unauthorized();
            }

            var signingRequest = CertificateRequest.LoadSigningRequest(PemBody(request.CertificateRequest), HashAlgorithmName.SHA256);
            var certificate = authority.Issue(subject, signingRequest.PublicKey, authority.Intermediate.SubjectName, validity, "1.3.6.1.5.5.7.3.2");
            app.Logger.LogInformation("Issued {Subject} ({Serial}) for installation {InstallationId}", certificate.Subject, certificate.SerialNumber, request.InstallationId);

            var bundle = new X509Certificate2Collection { authority.Root, authority.Intermediate, certificate }.Export(X509ContentType.Pkcs7)!;
            return Results.Json(new { CertificateResponse = Convert.ToBase64String(bundle) });
        });

        app.MapPost("/api/GetCertificate", async (HttpContext context) =>
        {
            var request = await JsonSerializer.DeserializeAsync<GetCertificateRequest>(context.Request.Body);
            var (subject, issuer) = request!.CertificateType.ToUpperInvariant() switch
            {
                "ICD" => ("CN=" + settings["IcdIssuedTo"], new X500DistinguishedName("CN=" + settings["IcdIssuedBy"])),
                "CCDWS" => (settings["CcdwsSubject"], authority.Intermediate.SubjectName),
                _ => (null, null)
            };
            if (subject == null)
            {
                app.Logger.LogWarning("GetCertificate refused: unknown type {Type}", request.CertificateType);
                return Results.BadRequest();
            }

            using var key = RSA.Create(2048);
            using var certificate = authority.Issue(new X500DistinguishedName(subject), new PublicKey(key), issuer!, validity, "1.3.6.1.5.5.7.3.1").CopyWithPrivateKey(key);
            var password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
            app.Logger.LogInformation("Handed out {Type} certificate {Subject}", request.CertificateType, certificate.Subject);
            return Results.Json(new { Certificate = Convert.ToBase64String(certificate.Export(X509ContentType.Pkcs12, password)), Password = password });
        });

        app.MapPost("/api/CheckIn", async (HttpContext context) =>
        {
            if (!authority.IsIssued(context.Connection.ClientCertificate))
            {
                app.Logger.LogWarning("CheckIn refused: no client certificate of this service");
                return Results.Unauthorized();
            }

            var checkIn = await new StreamReader(context.Request.Body).ReadToEndAsync();
            using var document = JsonDocument.Parse(checkIn);
            await File.AppendAllTextAsync(Path.Combine(authority.Folder, "checkins.jsonl"), document.RootElement.GetRawText() + Environment.NewLine);
            app.Logger.LogInformation("Check-in of installation {InstallationId} recorded", document.RootElement.GetProperty("InstallationId"));
            return Results.Ok();
        });

        return app;
    }

    /// <summary>
    /// The DER bytes of a PEM text (keytool writes "NEW CERTIFICATE REQUEST", BouncyCastle "CERTIFICATE REQUEST").
    /// </summary>
    private static byte[] PemBody(string pem) =>
        Convert.FromBase64String(string.Concat(pem.Split('\n').Where(line => !line.StartsWith("-----")).Select(line => line.Trim())));
}

/// <summary>
/// The service's root CN=SelteTorROOTCA, its intermediate CN=SelteTorCA and its server certificate for localhost,
/// created on first start and kept in the data folder, with the root's PEM in root.pem.
/// </summary>
public class CertificateAuthority
{
    public string Folder { get; }
    public X509Certificate2 Root { get; }
    public X509Certificate2 Intermediate { get; }
    public X509Certificate2 Server { get; }

    public CertificateAuthority(string folder)
    {
        Folder = folder;
        Directory.CreateDirectory(folder);
        Root = LoadOrCreate("root", () => CreateAuthority("CN=SelteTorROOTCA", null));
        Intermediate = LoadOrCreate("intermediate", () => CreateAuthority("CN=SelteTorCA", Root));
        Server = LoadOrCreate("server", () =>
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            return request.Create(Root, DateTimeOffset.UtcNow.AddDays(-1), Root.NotAfter.AddDays(-1), RandomNumberGenerator.GetBytes(16)).CopyWithPrivateKey(key);
        });
        File.WriteAllText(Path.Combine(folder, "root.pem"), Root.ExportCertificatePem());
    }

    /// <summary>
    /// A certificate for the public key, signed with the intermediate's key under the issuer name given.
    /// </summary>
    public X509Certificate2 Issue(X500DistinguishedName subject, PublicKey publicKey, X500DistinguishedName issuer, TimeSpan validity, string extendedKeyUsage)
    {
        var request = new CertificateRequest(subject, publicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(extendedKeyUsage) }, false));
        var notAfter = DateTimeOffset.UtcNow + validity < Intermediate.NotAfter ? DateTimeOffset.UtcNow + validity : Intermediate.NotAfter;
        var generator = X509SignatureGenerator.CreateForRSA(Intermediate.GetRSAPrivateKey()!, RSASignaturePadding.Pkcs1);
        return request.Create(issuer, generator, DateTimeOffset.UtcNow.AddMinutes(-5), notAfter, RandomNumberGenerator.GetBytes(16));
    }

    /// <summary>
    /// Whether the certificate was issued by the intermediate and is valid now.
    /// </summary>
    public bool IsIssued(X509Certificate2? certificate)
    {
        if (certificate == null || certificate.Issuer != Intermediate.Subject)
            return false;
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(Root);
        chain.ChainPolicy.ExtraStore.Add(Intermediate);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(certificate);
    }

    private X509Certificate2 CreateAuthority(string subject, X509Certificate2? issuer)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        return issuer == null
            ? request.CreateSelfSigned(notBefore, notBefore.AddYears(20))
            : request.Create(issuer, notBefore, issuer.NotAfter.AddDays(-1), RandomNumberGenerator.GetBytes(16)).CopyWithPrivateKey(key);
    }

    private X509Certificate2 LoadOrCreate(string name, Func<X509Certificate2> create)
    {
        var path = Path.Combine(Folder, name + ".pfx");
        if (!File.Exists(path))
        {
            using var created = create();
            File.WriteAllBytes(path, created.Export(X509ContentType.Pkcs12));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.Exportable);
    }
}
