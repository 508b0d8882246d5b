using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Agent.Services
{
    /// <summary>
    /// Generates and persists a self-signed TLS certificate for the Agent's Kestrel HTTPS
    /// endpoint. Activated with <c>SSL=auto</c>.
    /// The certificate lives in <c>{config dir}/ssl/auto/</c> so that it survives restarts and
    /// container recreation (the config directory is persistent) and is specific to this Agent instance.
    /// </summary>
    public class SelfSignedCertificateService
    {
        /// <summary> Value of the SSL environment variable that enables self-signed generation. </summary>
        public const string ModeName = "auto";

        private const int ValidityYears = 5;

        /// <summary> A stored certificate is regenerated within this window before its expiry. </summary>
        private const int RegenerationThresholdDays = 30;

        private readonly ILogger<SelfSignedCertificateService> _logger;
        private X509Certificate2 _certificate;
        private readonly SemaphoreSlim _provisionLock = new(1, 1);

        public SelfSignedCertificateService(ILogger<SelfSignedCertificateService> logger)
        {
            _logger = logger;
        }

        /// <summary> The provisioned certificate (including its private key); null before ProvisionCertificate(). </summary>
        public X509Certificate2 Certificate => _certificate;

        /// <summary> The Kestrel HTTPS port. </summary>
        public int? HttpsPort { get; set; }

        /// <returns> True when the SSL environment variable requests self-signed generation. </returns>
        public static bool IsAutoEnabled()
        {
            return BrandService.GetEnv("SSL").Trim().Equals(ModeName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary> Per-instance directory holding the certificate and its private key. </summary>
        public string CertificateDirectory
        {
            get
            {
                var projectPath = BrandService.GetEnv("PROJECT_PATH");
                if (string.IsNullOrEmpty(projectPath))
                    throw new InvalidOperationException("PROJECT_PATH environment variable must be set");
                return Path.Combine(BrandService.GetConfigDirectory(projectPath), "ssl", ModeName);
            }
        }

        /// <summary> Certificate in PEM form. </summary>
        public string CertificatePemPath => Path.Combine(CertificateDirectory, "fullchain.pem");

        /// <summary> PKCS#8 private key of the certificate, PEM form. </summary>
        public string PrivateKeyPemPath => Path.Combine(CertificateDirectory, "privkey.pem");

        /// <summary>
        /// Provisions the self-signed certificate: reuses a valid stored certificate or generates a new one.
        /// Safe to call more than once - subsequent calls return the cached certificate.
        /// </summary>
        /// <returns> The provisioned certificate, including its private key. </returns>
        public X509Certificate2 ProvisionCertificate()
        {
            // The unlocked read is a fast path; the check is repeated under the semaphore so
            // concurrent first calls generate only one certificate.
            if (_certificate is not null)
                return _certificate;

            _provisionLock.Wait();
            try
            {
                if (_certificate is not null)
                    return _certificate;

                // A stored certificate is reused only if it is more than 30 days from expiry,
                // carries the current common name, and covers every current name and address.
                // Otherwise a new one is generated and replaces the files on disk.
                if (TryLoadStoredCertificate(out var stored) && stored is not null)
                {
                    _logger.LogInformation("Reusing self-signed certificate from {Path}, expires {Expiry:yyyy-MM-dd}", CertificatePemPath, stored.NotAfter);
                    _certificate = stored;
                }
                else
                {
                    _certificate = GenerateAndStoreCertificate();
                }

                return _certificate;
            }
            finally
            {
                _provisionLock.Release();
            }
        }

        private bool TryLoadStoredCertificate(out X509Certificate2 certificate)
        {
            certificate = null;
            try
            {
                if (!File.Exists(CertificatePemPath) || !File.Exists(PrivateKeyPemPath))
                    return false;

                // The plain PEM import leaves the key in an ephemeral CNG container, so it vanishes with the process.
                // Re-import via PFX — the same hardening the generated certificate goes through.
                var loaded = ReloadWithPersistentKey(X509Certificate2.CreateFromPemFile(CertificatePemPath, PrivateKeyPemPath));

                if (loaded.NotAfter <= DateTime.UtcNow.AddDays(RegenerationThresholdDays))
                {
                    _logger.LogInformation("Stored self-signed certificate expires {Expiry:yyyy-MM-dd}, regenerating", loaded.NotAfter);
                    return false;
                }

                // If SSL_DOMAINS changes its first name, the expected CN changes and triggers
                // regeneration even when the SANs still match.
                if (!HasCommonName(loaded, GetCommonName()))
                {
                    _logger.LogInformation("Stored self-signed certificate was issued for another common name, regenerating");
                    return false;
                }

                if (!CoversCurrentAddresses(loaded))
                {
                    _logger.LogInformation("Stored self-signed certificate does not cover current addresses, regenerating");
                    return false;
                }

                certificate = loaded;
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load stored self-signed certificate from {Path}, regenerating", CertificatePemPath);
                return false;
            }
        }

        /// <summary> True when every name and address this host currently uses is a Subject Alternative Name of the
        /// certificate. Guards against IP rotation and SSL_DOMAINS changes. </summary>
        private bool CoversCurrentAddresses(X509Certificate2 certificate)
        {
            try
            {
                var san = certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>().FirstOrDefault();
                if (san is null)
                    return false;

                var coveredNames = new HashSet<string>(san.EnumerateDnsNames(), StringComparer.OrdinalIgnoreCase);
                var coveredAddresses = new HashSet<IPAddress>(san.EnumerateIPAddresses());

                foreach (var (dnsName, address) in CollectSubjectAltNames())
                {
                    if (dnsName is not null && !coveredNames.Contains(dnsName))
                        return false;
                    if (address is not null && !coveredAddresses.Contains(address))
                        return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to inspect SANs of stored certificate, regenerating");
                return false;
            }
        }

        private X509Certificate2 GenerateAndStoreCertificate()
        {
            var certificate = GenerateCertificate();
            // The key is exported from the reloaded certificate, so the files hold the same key
            // pair as the returned instance.
            Directory.CreateDirectory(CertificateDirectory);

            File.WriteAllText(CertificatePemPath, certificate.ExportCertificatePem());
            // The files are briefly readable under the default umask until RestrictFileAccess
            // runs. On Windows the permissions are never narrowed.
            File.WriteAllText(PrivateKeyPemPath, certificate.GetRSAPrivateKey().ExportPkcs8PrivateKeyPem());
            RestrictFileAccess(CertificatePemPath);
            RestrictFileAccess(PrivateKeyPemPath);

            _logger.LogInformation("Generated self-signed certificate for {Names}, valid until {Expiry:yyyy-MM-dd}, stored in {Dir}",
                GetCommonName(certificate), certificate.NotAfter, CertificateDirectory);
            return certificate;
        }

        private X509Certificate2 GenerateCertificate()
        {
            var commonName = GetCommonName();

            // The RSA object can be disposed after signing because the certificate is copied
            // through PFX before return.
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest(
                $"CN={commonName}",
                rsa,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            // The extensions mark the certificate as a non-CA leaf allowed only for TLS server
            // authentication, with the key usage marked critical.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1", "Server Authentication") }, true));

            var sanBuilder = new SubjectAlternativeNameBuilder();
            foreach (var (dnsName, address) in CollectSubjectAltNames())
            {
                if (dnsName is not null)
                    sanBuilder.AddDnsName(dnsName);
                if (address is not null)
                    sanBuilder.AddIpAddress(address);
            }

            request.CertificateExtensions.Add(sanBuilder.Build());

            // Backdating by one day tolerates clients whose clocks run behind; with ValidityYears
            // = 5 the certificate lasts about 5 years and 1 day.
            var notBefore = DateTime.UtcNow.AddDays(-1);
            var notAfter = DateTime.UtcNow.AddYears(ValidityYears);
            // CreateSelfSigned() returns a certificate with an ephemeral key container — re-import via PFX for a persistent key.
            using var ephemeral = request.CreateSelfSigned(notBefore, notAfter);
            return ReloadWithPersistentKey(ephemeral);
        }

        /// <summary> Re-imports the certificate through PFX so that its private key is held in a persisted key
        /// container instead of an ephemeral one. </summary>
        private static X509Certificate2 ReloadWithPersistentKey(X509Certificate2 certificate)
        {
            var pfx = certificate.Export(X509ContentType.Pfx);
            return X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.DefaultKeySet, null);
        }

        /// <summary> Certificate identity: SSL_DOMAINS entries plus, outside Docker, the host name and all local
        /// addresses. Docker containers keep fixed in-container identities so the certificate does not depend on the
        /// container ID, which changes on recreation. </summary>
        private static List<(string DnsName, IPAddress Address)> CollectSubjectAltNames()
        {
            // localhost is always first, so GetCommonName skips it when it picks the CN.
            var result = new List<(string DnsName, IPAddress Address)> { ("localhost", null) };

            foreach (var entry in BrandService.GetEnv("SSL_DOMAINS").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (IPAddress.TryParse(entry, out var address))
                    result.Add((null, address));
                else
                    result.Add((entry, null));
            }

            // Inside Docker only localhost and SSL_DOMAINS are used, so container recreation does
            // not change the set and does not force regeneration.
            if (File.Exists("/.dockerenv"))
                return result;

            try
            {
                var machineName = Environment.MachineName;
                if (!string.IsNullOrEmpty(machineName))
                    result.Add((machineName, null));
            }
            catch
            {
                // Machine name cannot be determined - continue with the remaining names.
            }

            try
            {
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;

                    var properties = networkInterface.GetIPProperties();
                    foreach (var unicast in properties.UnicastAddresses.Select(a => a.Address))
                    {
                        // Link-local IPv6 addresses are skipped; they carry a scope per interface
                        // and cannot be reached without one.
                        if (unicast.IsIPv6LinkLocal)
                            continue;
                        result.Add((null, unicast));
                    }
                }
            }
            catch
            {
                // Network interfaces cannot be enumerated - continue with the remaining names.
            }

            return result;
        }

        /// <summary> Common name: for a given certificate its first DNS SAN that is not localhost, otherwise the first
        /// collected DNS name that is not localhost, otherwise the machine name outside Docker or "agent". </summary>
        private static string GetCommonName(X509Certificate2 certificate = null)
        {
            // For a stored certificate the name is read from its SANs, so logging reports what was
            // issued rather than what is current.
            if (certificate is not null)
            {
                var stored = certificate.Extensions
                    .OfType<X509SubjectAlternativeNameExtension>()
                    .FirstOrDefault()?.EnumerateDnsNames()
                    .FirstOrDefault(n => !n.Equals("localhost", StringComparison.OrdinalIgnoreCase));
                if (stored is not null)
                    return stored;
            }

            var dns = CollectSubjectAltNames().Select(entry => entry.DnsName)
                .FirstOrDefault(n => !string.IsNullOrEmpty(n) && !n.Equals("localhost", StringComparison.OrdinalIgnoreCase));
            if (dns is not null)
                return dns;

            if (!File.Exists("/.dockerenv") && !string.IsNullOrEmpty(Environment.MachineName))
                return Environment.MachineName;

            return "agent";
        }

        private static bool HasCommonName(X509Certificate2 certificate, string commonName)
        {
            // Subject parts are split on commas, so a CN that itself contains a comma never
            // matches and causes regeneration on every start.
            return certificate.Subject
                .Split(',', StringSplitOptions.TrimEntries)
                .Any(part => part.Equals($"CN={commonName}", StringComparison.OrdinalIgnoreCase));
        }

        private void RestrictFileAccess(string path)
        {
            try
            {
                if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
                    File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to restrict permissions on {Path}", path);
            }
        }
    }
}
