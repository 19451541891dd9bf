// Stand-in for the maker's ITRANS2.Core.Certificate.JavaCertificateStore, which can't be had (see stubs/README.md):
// a Java keystore file (keytool's default PKCS#12 type), changed through the JRE's keytool and read with the runtime's own PKCS#12 import.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ITRANS2.Core.Certificate
{
    public class JavaCertificateStore : BaseCertificateStore
    {
        private readonly string _keystorePath;
        private readonly string _password;

        public JavaCertificateStore(string keystorePath, string password)
        {
            _keystorePath = Path.GetFullPath(keystorePath);
            _password = password;
        }

        public override void ReloadAllCertificates()
        {
            var certificates = new X509Certificate2Collection();
            if (File.Exists(_keystorePath))
            {
                certificates.Import(_keystorePath, _password, X509KeyStorageFlags.Exportable);
            }

            Certificates = certificates.Cast<X509Certificate2>().ToList();
        }

        /// <summary>
        /// Adds a certificate under its thumbprint: a key entry when it holds its private key, else a trusted entry.
        /// </summary>
        public override void AddCertificate(X509Certificate2 certificate, bool overwriteExisting)
        {
            if (Aliases(_keystorePath, _password).TryGetValue(Fingerprint(certificate), out var existingAlias))
            {
                if (!overwriteExisting)
                    return;
                KeyTool($"-delete -alias \"{existingAlias}\"");
            }

            var file = Path.GetTempFileName();
            try
            {
                if (certificate.HasPrivateKey)
                {
                    File.WriteAllBytes(file, certificate.Export(X509ContentType.Pkcs12, _password));
                    var sourceAlias = Aliases(file, _password).Values.Single();
                    Run($"-importkeystore -noprompt -srckeystore \"{file}\" -srcstorepass \"{_password}\" -srcalias \"{sourceAlias}\" -destalias {certificate.Thumbprint} -destkeystore \"{_keystorePath}\" -deststorepass \"{_password}\"");
                }
                else
                {
                    File.WriteAllBytes(file, certificate.RawData);
                    KeyTool($"-importcert -noprompt -alias {certificate.Thumbprint} -file \"{file}\"");
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        public override void AddCertificate(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation, bool overwriteExisting)
        {
            AddCertificate(certificate, overwriteExisting);
        }

        public override void DeleteCertificate(X509Certificate2 certificate)
        {
            if (Aliases(_keystorePath, _password).TryGetValue(Fingerprint(certificate), out var alias))
            {
                KeyTool($"-delete -alias \"{alias}\"");
            }
        }

        public void GenerateKeyPair(string alias)
        {
            KeyTool($"-genkeypair -alias \"{alias}\" -keyalg RSA -keysize 2048 -validity 1 -dname \"CN={alias}\"");
        }

        /// <returns>The PKCS#10 request for the alias's key, as PEM text.</returns>
        public string GenerateKeySigningRequest(string alias)
        {
            return KeyTool($"-certreq -alias \"{alias}\"");
        }

        /// <summary>
        /// Installs the signed certificate for the alias's key; its issuers must be in the keystore already.
        /// </summary>
        public void ImportSignedKey(string alias, X509Certificate2 certificate)
        {
            var file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, certificate.RawData);
                KeyTool($"-importcert -noprompt -alias \"{alias}\" -file \"{file}\"");
            }
            finally
            {
                File.Delete(file);
            }
        }

        public void DeleteAlias(string alias)
        {
            if (Aliases(_keystorePath, _password).Values.Contains(alias, StringComparer.OrdinalIgnoreCase))
            {
                KeyTool($"-delete -alias \"{alias}\"");
            }
        }

        public void UpdateKeyAlias(string alias, string newAlias)
        {
            KeyTool($"-changealias -alias \"{alias}\" -destalias \"{newAlias}\"");
        }

        /// <returns>The aliases of a keystore file by the SHA-256 fingerprint of their certificates.</returns>
        private static Dictionary<string, string> Aliases(string keystorePath, string password)
        {
            var aliases = new Dictionary<string, string>();
            if (!File.Exists(keystorePath))
                return aliases;

            string alias = null;
            // keytool -list gives each entry as "alias, date, type," then "Certificate fingerprint (SHA-256): AB:CD:...".
            foreach (var line in Run($"-list -keystore \"{keystorePath}\" -storepass \"{password}\"").Split('\n'))
            {
                if (line.Contains("Entry,"))
                    alias = line.Substring(0, line.IndexOf(", ", StringComparison.Ordinal));
                else if (line.StartsWith("Certificate fingerprint (SHA-256): ", StringComparison.Ordinal))
                    aliases[line.Substring(line.IndexOf(": ", StringComparison.Ordinal) + 2).Trim().Replace(":", "")] = alias;
            }

            return aliases;
        }

        private static string Fingerprint(X509Certificate2 certificate)
        {
            using (var sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(certificate.RawData)).Replace("-", "");
            }
        }

        private string KeyTool(string arguments)
        {
            return Run($"{arguments} -keystore \"{_keystorePath}\" -storepass \"{_password}\"");
        }

        private static string Run(string arguments)
        {
            var startInfo = new ProcessStartInfo("keytool", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"keytool {arguments.Split(' ')[0]} failed: {output}{error.Result}");
                return output;
            }
        }
    }
}
