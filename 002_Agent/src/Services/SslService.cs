/*
 * Obtains Let's Encrypt certificates in two calls that share instance state: RequestCertificate
 * builds an ACME client, registers the account, opens an order and stores the http-01 key
 * authorization, and ValidateAndFinalize later asks the server to check it, polls the
 * authorization, then writes the signed chain and key under SslBasePath/<domain>. The order and
 * challenge kept in fields between the two calls are what link them, so ValidateAndFinalize has
 * nothing to do unless a request ran first. GetChallengeResponse serves stored key authorizations
 * to the challenge endpoint. Each step is pushed to every SignalR client, and separate methods
 * list, delete or inspect certificates.
 */
using System.Collections.Concurrent;
using Certes;
using Certes.Acme;
using Certes.Acme.Resource;
using Agent.Hubs;
using Microsoft.AspNetCore.SignalR;

namespace Agent.Services
{
    /// <summary>
    /// Service for managing SSL certificates via Let's Encrypt (ACME)
    /// </summary>
    public class SslService
    {
        /// <summary>
        /// Used only to broadcast ssl:step, ssl:complete and ssl:error events to all connected
        /// clients.
        /// </summary>
        private readonly IHubContext<SvelteChatHub> _hubContext;
        private readonly ILogger<SslService> _logger;
        /// <summary>
        /// Replaced on every RequestCertificate call, so the staging or production choice applies
        /// from that request on; null until the first request.
        /// </summary>
        private IAcmeContext? _acmeClient;
        /// <summary>
        /// True while a request or validation is inside its try block; lets RequestCertificate
        /// reject a second caller before touching the semaphore.
        /// </summary>
        private bool _isRequesting;
        /// <summary>
        /// Set by RequestCertificate and read by ValidateAndFinalize; a newer request overwrites
        /// it, and finalization clears it whether it succeeds or fails.
        /// </summary>
        private IOrderContext? _activeOrder;
        /// <summary>
        /// Private key for the certificate being issued, created only during finalization and
        /// cleared together with the order.
        /// </summary>
        private IKey? _activeCertKey;
        /// <summary>
        /// The http-01 challenge whose key authorization sits in _pendingChallenges;
        /// ValidateAndFinalize triggers its validation.
        /// </summary>
        private IChallengeContext? _activeChallenge;

        // Pending HTTP challenge responses
        private readonly ConcurrentDictionary<string, string> _pendingChallenges = new();
        /// <summary>
        /// Single slot shared by both phases; both take it with a zero timeout, so overlapping
        /// calls fail rather than wait.
        /// </summary>
        private readonly SemaphoreSlim _requestLock = new(1, 1);

        public SslService(
            IHubContext<SvelteChatHub> hubContext,
            ILogger<SslService> logger)
        {
            _hubContext = hubContext;
            _logger = logger;
            // Clear any stale challenges from previous requests/restarts
            _pendingChallenges.Clear();
        }

        /// <summary>
        /// Recomputed from PROJECT_PATH on every read, so it throws InvalidOperationException
        /// wherever it is used while that variable is unset.
        /// </summary>
        public string SslBasePath
        {
            get
            {
                var projectRoot = GetProjectRoot();
                return BrandService.GetConfigFilePath(projectRoot, "ssl");
            }
        }

        private string GetProjectRoot()
        {
            // Get PROJECT_PATH from environment (same as WorkingDirectoryService)
            var projectPath = BrandService.GetEnv("PROJECT_PATH");
            if (string.IsNullOrEmpty(projectPath))
            {
                throw new InvalidOperationException("PROJECT_PATH environment variable must be set");
            }

            return projectPath;
        }

        /// <summary>
        /// The account key is kept beside the per-domain folders so later requests load and reuse
        /// the same ACME account.
        /// </summary>
        private string AccountKeyPath => Path.Combine(SslBasePath, "account-key.pem");

        /// <summary>
        /// If the saved key is missing or fails to parse, the context is built with a null key, and
        /// the key EnsureAccount later saves is read back from the context.
        /// </summary>
        private void InitializeClient(bool useStaging)
        {
            var server = useStaging
                ? WellKnownServers.LetsEncryptStagingV2
                : WellKnownServers.LetsEncryptV2;

            _logger.LogInformation("Initializing ACME client with {Server} server", useStaging ? "staging" : "production");

            // Load or create account key
            IKey? accountKey = null;
            var hasExistingKey = File.Exists(AccountKeyPath);
            if (hasExistingKey)
            {
                try
                {
                    var keyPem = File.ReadAllText(AccountKeyPath);
                    accountKey = KeyFactory.FromPem(keyPem);
                    _logger.LogDebug("Loaded existing ACME account key");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to load existing account key, creating new one");
                    accountKey = null;
                }
            }

            _acmeClient = new AcmeContext(server, accountKey);
        }

        /// <summary>
        /// Runs NewAccount with the terms accepted on each request; ACME errors become
        /// InvalidOperationException, which RequestCertificate's exception filter lets through to
        /// the caller instead of turning into a failed result.
        /// </summary>
        private async Task EnsureAccount(string email)
        {
            if (_acmeClient == null)
                throw new InvalidOperationException("ACME client not initialized");

            try
            {
                // Register new account or retrieve existing one
                var account = await _acmeClient.NewAccount(email, termsOfServiceAgreed: true);
                _logger.LogInformation("Registered/retrieved ACME account for {Email}", email);

                // Save account key for future reuse
                var keyPem = _acmeClient.AccountKey.ToPem();
                Directory.CreateDirectory(SslBasePath);
                // Written after each successful registration, overwriting any earlier file.
                await File.WriteAllTextAsync(AccountKeyPath, keyPem);
                _logger.LogDebug("Saved ACME account key to {Path}", AccountKeyPath);
            }
            catch (AcmeException ex)
            {
                _logger.LogError(ex, "Failed to register ACME account for {Email}", email);
                // The message keeps the ACME error text so callers see why registration failed.
                throw new InvalidOperationException($"Failed to register ACME account: {ex.Message}");
            }
        }

        /// <summary>
        /// Request a certificate - first phase that returns challenge info
        /// </summary>
        public async Task<SslRequestResult> RequestCertificate(string domain, string email, bool useStaging)
        {
            // Cheap early rejection; the semaphore below is what decides between two callers
            // arriving together.
            if (_isRequesting)
            {
                throw new InvalidOperationException("A certificate request is already in progress");
            }

            // A zero timeout makes this a non-blocking try, so a second caller fails at once
            // instead of queuing behind a request or validation that is running.
            var acquired = await _requestLock.WaitAsync(0);
            if (!acquired)
            {
                throw new InvalidOperationException("A certificate request is already in progress");
            }

            try
            {
                _isRequesting = true;
                InitializeClient(useStaging);
                await SendProgress("registering", "Registering ACME account...");
                await EnsureAccount(email);

                await SendProgress("ordering", "Creating certificate order...");

                // Create new order
                var order = await _acmeClient!.NewOrder([domain]);
                // Kept in a field because finalization happens in a later, separate call.
                _activeOrder = order; // Store for later finalization

                await SendProgress("challenging", "Setting up challenge...");

                // Get authorization and HTTP challenge
                var authz = await _activeOrder.Authorization(domain);

                _activeChallenge = await authz.Http();
                // The key authorization is what the CA expects to fetch from
                // /.well-known/acme-challenge/{token}, so it is stored under the token for
                // GetChallengeResponse.
                var keyAuthz = _activeChallenge.KeyAuthz;

                // Store challenge for HTTP endpoint
                _pendingChallenges[_activeChallenge.Token] = keyAuthz;
                _logger.LogInformation("Stored ACME challenge for token {Token}, domain {Domain}", _activeChallenge.Token, domain);

                // Nothing is validated yet at this point; the result only means the challenge is
                // ready, and the caller must call ValidateAndFinalize next.
                await SendProgress("validating", "Waiting for validation...");

                // Return success - client will call validate-certificate when ready
                return new SslRequestResult
                {
                    Success = true,
                    Domain = domain
                };
            }
            catch (Exception ex) when (ex is not InvalidOperationException)
            {
                // Reached for ACME, network or file errors; the client is told through ssl:error
                // and gets a failed result, while any fields already set by this call are kept.
                _logger.LogError(ex, "Failed to create certificate order for {Domain}", domain);
                await SendError($"Failed to create order: {ex.Message}");
                return new SslRequestResult
                {
                    Success = false,
                    Error = ex.Message
                };
            }
            finally
            {
                // The lock is not held while the order awaits validation, so a request whose
                // validation never comes does not block later ones.
                _isRequesting = false;
                _requestLock.Release();
            }
        }

        /// <summary>
        /// Validate and finalize certificate - called after user makes DNS changes
        /// </summary>
        public async Task<SslRequestResult> ValidateAndFinalize(string domain)
        {
            // Without a prior successful request there is nothing to validate, so this returns a
            // failed result without taking the lock.
            if (_activeOrder == null || _activeChallenge == null)
            {
                return new SslRequestResult
                {
                    Success = false,
                    Error = "No active order to validate"
                };
            }

            // Same zero-timeout try as the request phase.
            if (!await _requestLock.WaitAsync(0))
            {
                throw new InvalidOperationException("A certificate request is already in progress");
            }

            try
            {
                _isRequesting = true;
                await SendProgress("validating", "Validating domain ownership...");

                // Trigger validation (server will verify the challenge)
                await _activeChallenge!.Validate();

                // Poll for completion - Let's Encrypt can take up to 60+ seconds to validate
                var maxWaitSeconds = 120;
                var pollIntervalMs = 3000;
                var startTime = DateTime.UtcNow;
                // The first read gives authzStatus a value; the loop then re-reads every 3000 ms
                // for at most 120 seconds, about 40 polls, with the elapsed check made before each
                // wait.
                Authorization? authzStatus = await (await _activeOrder.Authorization(domain)).Resource();

                while ((DateTime.UtcNow - startTime).TotalSeconds < maxWaitSeconds)
                {
                    await Task.Delay(pollIntervalMs);

                    authzStatus = await (await _activeOrder.Authorization(domain)).Resource();
                    _logger.LogDebug("Authorization status for {Domain}: {Status}", domain, authzStatus.Status);

                    if (authzStatus.Status == AuthorizationStatus.Valid)
                    {
                        break;
                    }
                    else if (authzStatus.Status == AuthorizationStatus.Invalid)
                    {
                        // Takes the error detail from the authorization's http-01 challenge so the
                        // message says why the CA rejected it.
                        var challengeError = authzStatus.Challenges?
                            .FirstOrDefault(c => c.Type == "http-01")?.Error;
                        throw new InvalidOperationException($"Domain validation failed: {challengeError?.Detail ?? "unknown error"}");
                    }
                    else if (authzStatus.Status == AuthorizationStatus.Expired ||
                             authzStatus.Status == AuthorizationStatus.Revoked)
                    {
                        throw new InvalidOperationException($"Domain validation {authzStatus.Status}");
                    }
                    // Continue waiting if status is Processing or Pending
                }

                // Reached when the loop ran out of time while the status was still pending or
                // processing.
                if (authzStatus?.Status != AuthorizationStatus.Valid)
                {
                    throw new InvalidOperationException("Domain validation timed out after 120 seconds");
                }

                await SendProgress("finalizing", "Generating certificate...");

                // Generate certificate key and request signed certificate
                _activeCertKey = KeyFactory.NewKey(KeyAlgorithm.RS256);
                var certChain = await _activeOrder.Generate(
                    new CsrInfo { CommonName = domain },
                    _activeCertKey);

                await SendProgress("saving", "Saving certificate files...");

                // Save certificate files
                var certPem = certChain.ToPem(_activeCertKey);
                var keyPem = _activeCertKey.ToPem();

                // Files land at SslBasePath/<domain>/fullchain.pem and privkey.pem, the layout
                // GetCertificates scans; existing files there are overwritten.
                var domainDir = Path.Combine(SslBasePath, domain);
                Directory.CreateDirectory(domainDir);

                await File.WriteAllTextAsync(Path.Combine(domainDir, "fullchain.pem"), certPem);
                await File.WriteAllTextAsync(Path.Combine(domainDir, "privkey.pem"), keyPem);

                _logger.LogInformation("Certificate obtained and saved for {Domain} at {Dir}", domain, domainDir);

                // Get expiry date
                var cert = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(certChain.Certificate.ToDer());
                var expiryDate = cert.NotAfter;

                await SendComplete(domain, domainDir, expiryDate);

                // Clear pending challenges after successful validation
                _pendingChallenges.Clear();
                _activeOrder = null;
                _activeCertKey = null;
                _activeChallenge = null;

                return new SslRequestResult
                {
                    Success = true,
                    Domain = domain,
                    CertPath = domainDir,
                    ExpiryDate = expiryDate
                };
            }
            catch (Exception ex)
            {
                // Any failure, including the validation errors thrown above, ends the order: state
                // is wiped just as on success, so the user must start again with
                // RequestCertificate.
                _logger.LogError(ex, "Failed to finalize certificate for {Domain}", domain);
                await SendError($"Failed to finalize certificate: {ex.Message}");

                // Clear pending challenges on error
                _pendingChallenges.Clear();
                _activeOrder = null;
                _activeCertKey = null;
                _activeChallenge = null;

                return new SslRequestResult
                {
                    Success = false,
                    Error = ex.Message
                };
            }
            finally
            {
                _isRequesting = false;
                _requestLock.Release();
            }
        }

        /// <summary>
        /// Get challenge response for ACME HTTP challenge endpoint
        /// Path: /.well-known/acme-challenge/{token}
        /// </summary>
        public string? GetChallengeResponse(string token)
        {
            // Null for a token that was never stored or has been cleared by finalization.
            return _pendingChallenges.GetValueOrDefault(token);
        }

        /// <summary>
        /// Check SSL certificate status for a domain via TLS connection
        /// </summary>
        public async Task<DomainCertificateInfo> CheckDomainCertificate(string domain)
        {
            // Any connect, handshake or parse failure is logged at debug level and reported as no
            // certificate rather than thrown.
            try
            {
                using var tcpClient = new System.Net.Sockets.TcpClient();
                await tcpClient.ConnectAsync(domain, 443);

                await using var sslStream = new System.Net.Security.SslStream(
                    tcpClient.GetStream(),
                    false,
                    (sender, certificate, chain, errors) => true); // Accept any cert for inspection

                // Because the validation callback accepts anything, expired, self-signed or
                // mismatched certificates are still returned with their dates.
                await sslStream.AuthenticateAsClientAsync(domain);

                var remoteCert = sslStream.RemoteCertificate;
                if (remoteCert == null)
                {
                    return new DomainCertificateInfo { HasCertificate = false };
                }

                var cert = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(remoteCert.GetRawCertData());
                // TimeSpan.Days truncates: 2 days 23 hours gives 2, and an expired certificate
                // gives a negative count.
                var daysRemaining = (cert.NotAfter - DateTime.UtcNow).Days;

                return new DomainCertificateInfo
                {
                    HasCertificate = true,
                    Subject = cert.Subject,
                    Issuer = cert.Issuer,
                    NotBefore = cert.NotBefore,
                    NotAfter = cert.NotAfter,
                    DaysRemaining = daysRemaining,
                    Thumbprint = cert.Thumbprint
                };
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to check certificate for {Domain}:443", domain);
                return new DomainCertificateInfo { HasCertificate = false };
            }
        }

        /// <summary>
        /// Each subfolder of SslBasePath that holds a fullchain.pem becomes one entry named after
        /// the folder; files that fail to parse are logged and skipped, and a missing base folder
        /// gives an empty list.
        /// </summary>
        public async Task<List<SslCertificateInfo>> GetCertificates()
        {
            var certificates = new List<SslCertificateInfo>();

            if (!Directory.Exists(SslBasePath))
                return certificates;

            foreach (var domainDir in Directory.GetDirectories(SslBasePath))
            {
                var certPath = Path.Combine(domainDir, "fullchain.pem");
                if (System.IO.File.Exists(certPath))
                {
                    try
                    {
                        var certBytes = await System.IO.File.ReadAllBytesAsync(certPath);
                        var cert = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(certBytes);
                        var domain = Path.GetFileName(domainDir);

                        certificates.Add(new SslCertificateInfo
                        {
                            Domain = domain,
                            IssuedDate = cert.NotBefore,
                            ExpiryDate = cert.NotAfter,
                            Files = Directory.GetFiles(domainDir).Select(Path.GetFileName).ToArray()!
                        });
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to parse certificate at {Dir}", domainDir);
                    }
                }
            }

            return certificates;
        }

        /// <summary>
        /// Removes the domain folder and everything in it; the name is checked by
        /// GetDomainDirectory first, which throws ArgumentException before anything is deleted.
        /// </summary>
        public Task DeleteCertificate(string domain)
        {
            var domainDir = GetDomainDirectory(domain);
            if (Directory.Exists(domainDir))
            {
                Directory.Delete(domainDir, true);
                _logger.LogInformation("Deleted certificate files for {Domain}", domain);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Resolves the folder to a full path and requires it to sit strictly inside SslBasePath:
        /// "example.org" gives a child folder, while an empty name resolves to "." and "../x" to a
        /// path starting with "..", and both throw.
        /// </summary>
        private string GetDomainDirectory(string domain)
        {
            var basePath = Path.GetFullPath(SslBasePath);
            var domainDir = Path.GetFullPath(Path.Combine(basePath, domain));
            var relative = Path.GetRelativePath(basePath, domainDir);
            // A rooted relative result arises when the two paths share no common root, such as
            // paths on different drives.
            if (relative == "." || relative == ".." ||
                relative.StartsWith(".." + Path.DirectorySeparatorChar) ||
                relative.StartsWith(".." + Path.AltDirectorySeparatorChar) ||
                Path.IsPathRooted(relative))
            {
                throw new ArgumentException("Invalid domain", nameof(domain));
            }

            return domainDir;
        }

        /// <summary>
        /// SignalR failures are logged and swallowed so a broken connection never aborts issuance.
        /// </summary>
        private async Task SendProgress(string step, string message)
        {
            try
            {
                await _hubContext.Clients.All.SendAsync("ssl:step", new { step, message });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to send SSL progress via SignalR");
            }
        }

        private async Task SendComplete(string domain, string certPath, DateTime expiryDate)
        {
            try
            {
                // Sent as a date-only string in yyyy-MM-dd form.
                await _hubContext.Clients.All.SendAsync("ssl:complete", new
                {
                    domain,
                    certPath,
                    expiryDate = expiryDate.ToString("yyyy-MM-dd")
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to send SSL completion via SignalR");
            }
        }

        private async Task SendError(string message)
        {
            try
            {
                await _hubContext.Clients.All.SendAsync("ssl:error", new { message });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to send SSL error via SignalR");
            }
        }
    }
}
