// Stand-in for the Certes package (not served by the NuGet feed): the ACME (RFC 8555) calls SslService
// makes - account, order, http-01 authorization, finalize, certificate download - with JWS (RS256)
// request signing. The well-known servers follow the CERTES_ACME_DIRECTORY environment variable when
// it is set (a loopback ACME server for tests), else Let's Encrypt.
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Certes.Acme;
using Certes.Acme.Resource;

namespace Certes
{
    public static class WellKnownServers
    {
        private static Uri Override(string defaultUri) =>
            new(Environment.GetEnvironmentVariable("CERTES_ACME_DIRECTORY") is { Length: > 0 } uri ? uri : defaultUri);

        public static Uri LetsEncryptV2 => Override("https://acme-v02.api.letsencrypt.org/directory");

        public static Uri LetsEncryptStagingV2 => Override("https://acme-staging-v02.api.letsencrypt.org/directory");
    }

    public class AcmeException : Exception
    {
        public AcmeException(string message) : base(message)
        {
        }
    }

    public class CsrInfo
    {
        public string CommonName { get; set; } = string.Empty;
    }

    public class CertificateChain
    {
        public CertificateChain(string pem)
        {
            Pem = pem;
            Certificate = new CertificateData(X509Certificate2.CreateFromPem(pem).RawData);
        }

        /// <summary>The leaf certificate.</summary>
        public CertificateData Certificate { get; }

        /// <summary>The whole chain as served, leaf first.</summary>
        public string Pem { get; }
    }

    public class CertificateData
    {
        private readonly byte[] _der;

        public CertificateData(byte[] der)
        {
            _der = der;
        }

        public byte[] ToDer() => _der;
    }

    public static class CertificateChainExtensions
    {
        /// <summary>The chain as PEM (leaf first); the key is the certificate's own and is not written.</summary>
        public static string ToPem(this CertificateChain chain, IKey? certKey = null) => chain.Pem;
    }

    /// <summary>
    /// Client of one ACME directory with one account key.
    /// </summary>
    public class AcmeContext : IAcmeContext
    {
        private readonly Uri _directoryUri;
        private readonly HttpClient _http = new();
        private JsonObject? _directory;
        private string? _nonce;
        private string? _accountUrl;

        public AcmeContext(Uri directoryUri, IKey? accountKey = null)
        {
            _directoryUri = directoryUri;
            AccountKey = accountKey ?? KeyFactory.NewKey(KeyAlgorithm.RS256);
        }

        public IKey AccountKey { get; }

        public async Task<IAccountContext> NewAccount(string email, bool termsOfServiceAgreed = false)
        {
            var payload = new JsonObject
            {
                ["termsOfServiceAgreed"] = termsOfServiceAgreed,
                ["contact"] = new JsonArray($"mailto:{email}")
            };
            var (response, _) = await Post(await GetResource("newAccount"), payload, useJwk: true);
            _accountUrl = response.Headers.Location?.ToString() ?? throw new AcmeException("Account has no location");
            return new AccountContext(_accountUrl);
        }

        public async Task<IOrderContext> NewOrder(IList<string> identifiers)
        {
            var payload = new JsonObject
            {
                ["identifiers"] = new JsonArray(identifiers.Select(i => (JsonNode)new JsonObject { ["type"] = "dns", ["value"] = i }).ToArray())
            };
            var (response, _) = await Post(await GetResource("newOrder"), payload);
            return new OrderContext(this, response.Headers.Location?.ToString() ?? throw new AcmeException("Order has no location"));
        }

        /// <summary>token + "." + base64url(SHA-256 of the account key's JWK), RFC 8555 section 8.1.</summary>
        internal string KeyAuthorization(string token)
        {
            var jwk = Jwk();
            var canonical = $"{{\"e\":\"{jwk["e"]}\",\"kty\":\"RSA\",\"n\":\"{jwk["n"]}\"}}";
            return token + "." + Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        }

        /// <summary>POST-as-GET (payload null) or POST of a JSON payload, signed with the account key.</summary>
        internal async Task<(HttpResponseMessage Response, string Body)> Post(string url, JsonNode? payload, bool useJwk = false)
        {
            var key = ((RsaKey)AccountKey).Rsa;
            var header = new JsonObject { ["alg"] = "RS256", ["nonce"] = await GetNonce(), ["url"] = url };
            if (useJwk || _accountUrl == null)
                header["jwk"] = Jwk();
            else
                header["kid"] = _accountUrl;

            var protectedPart = Base64Url(Encoding.UTF8.GetBytes(header.ToJsonString()));
            var payloadPart = payload == null ? string.Empty : Base64Url(Encoding.UTF8.GetBytes(payload.ToJsonString()));
            var signature = key.SignData(Encoding.ASCII.GetBytes(protectedPart + "." + payloadPart), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var body = new JsonObject { ["protected"] = protectedPart, ["payload"] = payloadPart, ["signature"] = Base64Url(signature) };

            var content = new StringContent(body.ToJsonString(), Encoding.UTF8);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/jose+json");
            var response = await _http.PostAsync(url, content);
            if (response.Headers.TryGetValues("Replay-Nonce", out var nonces))
                _nonce = nonces.FirstOrDefault();
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                var detail = TryParse(text)?["detail"]?.GetValue<string>() ?? text;
                throw new AcmeException($"{(int)response.StatusCode} {detail}");
            }

            return (response, text);
        }

        internal async Task<JsonObject> PostAsGet(string url) =>
            TryParse((await Post(url, null)).Body) ?? throw new AcmeException($"No JSON at {url}");

        private JsonObject Jwk()
        {
            var parameters = ((RsaKey)AccountKey).Rsa.ExportParameters(false);
            return new JsonObject { ["e"] = Base64Url(parameters.Exponent!), ["kty"] = "RSA", ["n"] = Base64Url(parameters.Modulus!) };
        }

        private async Task<string> GetResource(string name)
        {
            _directory ??= TryParse(await _http.GetStringAsync(_directoryUri)) ?? throw new AcmeException("Invalid ACME directory");
            return _directory[name]?.GetValue<string>() ?? throw new AcmeException($"ACME directory has no {name}");
        }

        private async Task<string> GetNonce()
        {
            if (_nonce is { } nonce)
            {
                _nonce = null;
                return nonce;
            }

            using var request = new HttpRequestMessage(HttpMethod.Head, await GetResource("newNonce"));
            using var response = await _http.SendAsync(request);
            return response.Headers.TryGetValues("Replay-Nonce", out var values) ? values.First() : throw new AcmeException("No nonce");
        }

        internal static JsonObject? TryParse(string text)
        {
            try
            {
                return JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        internal static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static class OrderContextExtensions
    {
        /// <summary>The authorization of the order for one identifier (domain).</summary>
        public static async Task<IAuthorizationContext> Authorization(this IOrderContext order, string value)
        {
            var context = (OrderContext)order;
            var resource = await context.Acme.PostAsGet(context.Location);
            foreach (var url in resource["authorizations"]?.AsArray().Select(a => a!.GetValue<string>()) ?? [])
            {
                var authz = await context.Acme.PostAsGet(url);
                if (authz["identifier"]?["value"]?.GetValue<string>() == value)
                    return new AuthorizationContext(context.Acme, url);
            }

            throw new AcmeException($"Order has no authorization for {value}");
        }

        /// <summary>
        /// Finalizes the order with a CSR for the key and downloads the issued chain.
        /// </summary>
        public static async Task<CertificateChain> Generate(this IOrderContext order, CsrInfo csr, IKey key)
        {
            var context = (OrderContext)order;
            var request = new CertificateRequest($"CN={csr.CommonName}", ((RsaKey)key).Rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Only the common name becomes a DNS name in the request. Certes, unlike this stub,
            // adds every identifier of the order as a subject alternative name.
            var sans = new SubjectAlternativeNameBuilder();
            sans.AddDnsName(csr.CommonName);
            request.CertificateExtensions.Add(sans.Build());

            var resource = await context.Acme.PostAsGet(context.Location);
            var finalize = resource["finalize"]?.GetValue<string>() ?? throw new AcmeException("Order has no finalize URL");
            await context.Acme.Post(finalize, new JsonObject { ["csr"] = AcmeContext.Base64Url(request.CreateSigningRequest()) });

            for (var attempt = 0; attempt < 30; attempt++)
            {
                resource = await context.Acme.PostAsGet(context.Location);
                var status = resource["status"]?.GetValue<string>();
                if (status == "valid")
                {
                    var certificateUrl = resource["certificate"]!.GetValue<string>();
                    return new CertificateChain((await context.Acme.Post(certificateUrl, null)).Body);
                }

                if (status == "invalid")
                    throw new AcmeException("Order became invalid");
                await Task.Delay(1000);
            }

            throw new AcmeException("Order was not issued in time");
        }
    }

    public static class AuthorizationContextExtensions
    {
        /// <summary>The http-01 challenge of the authorization.</summary>
        public static async Task<IChallengeContext> Http(this IAuthorizationContext authorization)
        {
            var context = (AuthorizationContext)authorization;
            var resource = await context.Resource();
            var challenge = resource.Challenges.FirstOrDefault(c => c.Type == "http-01")
                ?? throw new AcmeException("Authorization has no http-01 challenge");
            return new ChallengeContext(context.Acme, challenge.Url, challenge.Token);
        }
    }

    internal sealed class AccountContext(string location) : IAccountContext
    {
        public string Location { get; } = location;
    }

    internal sealed class OrderContext(AcmeContext acme, string location) : IOrderContext
    {
        public AcmeContext Acme { get; } = acme;
        public string Location { get; } = location;
    }

    internal sealed class AuthorizationContext(AcmeContext acme, string location) : IAuthorizationContext
    {
        public AcmeContext Acme { get; } = acme;
        public string Location { get; } = location;

        public async Task<Authorization> Resource()
        {
            var json = await Acme.PostAsGet(Location);
            return new Authorization
            {
                Status = Enum.TryParse<AuthorizationStatus>(json["status"]?.GetValue<string>(), true, out var status) ? status : null,
                Challenges = json["challenges"]?.AsArray().Select(c => new Challenge
                {
                    Type = c!["type"]?.GetValue<string>() ?? string.Empty,
                    Url = c["url"]?.GetValue<string>() ?? string.Empty,
                    Token = c["token"]?.GetValue<string>() ?? string.Empty,
                    Error = c["error"] is JsonObject error ? new AcmeError { Detail = error["detail"]?.GetValue<string>() ?? string.Empty } : null
                }).ToList() ?? new List<Challenge>()
            };
        }
    }

    internal sealed class ChallengeContext(AcmeContext acme, string location, string token) : IChallengeContext
    {
        public string Location { get; } = location;
        public string Token { get; } = token;
        public string KeyAuthz => acme.KeyAuthorization(Token);

        /// <summary>
        /// The returned challenge is built locally with type http-01, the location and the token.
        /// Certes instead returns the challenge as the server answered.
        /// </summary>
        public async Task<Challenge> Validate()
        {
            await acme.Post(Location, new JsonObject());
            return new Challenge { Type = "http-01", Url = Location, Token = Token };
        }
    }
}

namespace Certes.Acme
{
    public interface IAcmeContext
    {
        IKey AccountKey { get; }
        Task<IAccountContext> NewAccount(string email, bool termsOfServiceAgreed = false);
        Task<IOrderContext> NewOrder(IList<string> identifiers);
    }

    public interface IAccountContext
    {
        string Location { get; }
    }

    public interface IOrderContext
    {
        string Location { get; }
    }

    public interface IAuthorizationContext
    {
        string Location { get; }
        Task<Authorization> Resource();
    }

    public interface IChallengeContext
    {
        string Location { get; }
        string Token { get; }
        string KeyAuthz { get; }
        Task<Challenge> Validate();
    }
}

namespace Certes.Acme.Resource
{
    public enum AuthorizationStatus
    {
        Pending,
        Processing,
        Valid,
        Invalid,
        Expired,
        Revoked
    }

    public class Authorization
    {
        public AuthorizationStatus? Status { get; set; }
        public IList<Challenge> Challenges { get; set; } = new List<Challenge>();
    }

    /// <summary>
    /// Only type, URL, token and error are kept here. Certes's challenge also carries the status
    /// the server reports.
    /// </summary>
    public class Challenge
    {
        public string Type { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        public AcmeError? Error { get; set; }
    }

    public class AcmeError
    {
        public string Detail { get; set; } = string.Empty;
    }
}
