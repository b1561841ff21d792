using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// Observes a commission's public metadata over HTTPS: the CapabilityStatement at
/// <c>{base}/metadata</c>, SMART discovery at <c>{base}/.well-known/smart-configuration</c>,
/// OpenID Connect discovery at <c>{base}/.well-known/openid-configuration</c> and the JWKS it
/// advertises, the TLS handshake the origin negotiates, and the redirect chain from the base
/// URL. Every URL passes <see cref="DriftProbeUrlGuard"/> first; redirects are reported, and a
/// hop is followed only while it stays on the commissioned host. Package context and
/// credential expiry come from the commission itself, never from the network. Nothing is sent
/// but unauthenticated GETs and a TLS handshake.
/// </summary>
public sealed class HttpEndpointMetadataProbe : IEndpointMetadataProbe
{
    /// <summary>The named HTTP client (redirects off, decompression on).</summary>
    public const string HttpClientName = "loft-drift-metadata-probe";

    private const int MaxRedirectHops = 5;
    private const int MaxBodyBytes = 4 * 1024 * 1024;

    private readonly IHttpClientFactory _httpClients;
    private readonly DriftProbeRetryPolicy _retry;
    private readonly IDriftPackageContextReader _packages;
    private readonly IDriftCredentialInspector _credentials;
    private readonly ILogger<HttpEndpointMetadataProbe>? _logger;

    public HttpEndpointMetadataProbe(
        IHttpClientFactory httpClients,
        DriftProbeRetryPolicy retry,
        IDriftPackageContextReader packages,
        IDriftCredentialInspector credentials,
        ILogger<HttpEndpointMetadataProbe>? logger = null)
    {
        _httpClients = httpClients;
        _retry = retry;
        _packages = packages;
        _credentials = credentials;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<EndpointMetadataObservation> ObserveAsync(
        LoftCommission commission,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(commission);

        var endpoint = commission.Artifact.Endpoint;
        var baseUrl = endpoint.BaseUrl.TrimEnd('/');
        var timeout = TimeSpan.FromSeconds(Math.Max(1, commission.Artifact.Schedule.RequestTimeoutSeconds));
        var client = _httpClients.CreateClient(HttpClientName);

        var metadata = await FetchWithRetryAsync(client, baseUrl + "/metadata", timeout, cancellationToken).ConfigureAwait(false);
        var smart = await FetchWithRetryAsync(client, baseUrl + "/.well-known/smart-configuration", timeout, cancellationToken).ConfigureAwait(false);
        var oidcDocument = await FetchWithRetryAsync(client, baseUrl + "/.well-known/openid-configuration", timeout, cancellationToken).ConfigureAwait(false);
        var oidc = ReadOidc(oidcDocument);

        JwksObservation? jwks = null;
        if (oidc is { Discovered: true, JwksUri: { Length: > 0 } jwksUri })
        {
            jwks = ReadJwks(await FetchWithRetryAsync(client, jwksUri, timeout, cancellationToken).ConfigureAwait(false));
        }

        return new EndpointMetadataObservation
        {
            CommissionId = commission.CommissionId,
            EndpointId = endpoint.EndpointId,
            ObservedAtUtc = nowUtc,
            Publication = new EndpointPublicationObservation
            {
                Reachable = metadata.StatusCode is not null,
                StatusCode = metadata.StatusCode,
                TransportFailure = metadata.Failure,
                ContentType = metadata.ContentType,
                ElapsedMilliseconds = metadata.ElapsedMilliseconds,
            },
            Capability = metadata.Succeeded ? ReadCapability(metadata.Body) : null,
            PackageContext = _packages.Read(commission),
            Smart = ReadSmart(smart),
            Oidc = oidc,
            Jwks = jwks,
            Transport = await ObserveTransportAsync(baseUrl, timeout, cancellationToken).ConfigureAwait(false),
            Redirects = await ObserveRedirectsAsync(client, baseUrl, timeout, cancellationToken).ConfigureAwait(false),
            Credential = _credentials.Inspect(commission),
        };
    }

    private Task<Fetched> FetchWithRetryAsync(HttpClient client, string url, TimeSpan timeout, CancellationToken ct) =>
        _retry.ExecuteAsync(
            (_, token) => FetchAsync(client, url, timeout, token),
            // Only a transport failure or a server error is worth another attempt; any other
            // answer is the endpoint's own.
            fetched => fetched.Refused || fetched.StatusCode is { } status && status < 500,
            cancellationToken: ct);

    private async Task<Fetched> FetchAsync(HttpClient client, string url, TimeSpan timeout, CancellationToken ct)
    {
        if (DriftProbeUrlGuard.Refuse(url) is { } reason)
        {
            return new Fetched(url, null, null, null, null, $"Not fetched: {reason}.", 0, Refused: true);
        }

        var stopwatch = Stopwatch.StartNew();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(timeout);
        try
        {
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
            var body = await ReadBoundedAsync(response.Content, linked.Token).ConfigureAwait(false);
            return new Fetched(
                url,
                (int)response.StatusCode,
                response.Content.Headers.ContentType?.MediaType,
                response.Headers.Location is { } location ? new Uri(new Uri(url), location).AbsoluteUri : null,
                body,
                null,
                (int)stopwatch.ElapsedMilliseconds);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException ||
                                          exception is OperationCanceledException && !ct.IsCancellationRequested)
        {
            _logger?.LogDebug("Drift probe fetch of {Url} failed: {Error}", url, exception.Message);
            var failure = exception is OperationCanceledException
                ? $"No answer within {timeout.TotalSeconds:0} seconds."
                : exception.Message;
            return new Fetched(url, null, null, null, null, failure, (int)stopwatch.ElapsedMilliseconds);
        }
    }

    private static async Task<string?> ReadBoundedAsync(HttpContent content, CancellationToken ct)
    {
        if (content.Headers.ContentLength is > MaxBodyBytes)
        {
            return null;
        }

        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > MaxBodyBytes)
            {
                return null;
            }

            buffer.Write(chunk, 0, read);
        }

        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    private static CapabilityClaimsObservation? ReadCapability(string? body)
    {
        using var document = ParseObject(body);
        if (document is null || Text(document.RootElement, "resourceType") != "CapabilityStatement")
        {
            return null;
        }

        var root = document.RootElement;
        var resources = new List<CapabilityResourceClaim>();
        var security = new List<string>();
        foreach (var rest in Array(root, "rest"))
        {
            if (Text(rest, "mode") is { } mode && mode != "server")
            {
                continue;
            }

            foreach (var resource in Array(rest, "resource"))
            {
                if (Text(resource, "type") is not { } type || resources.Any(r => r.ResourceType == type))
                {
                    continue;
                }

                resources.Add(new CapabilityResourceClaim
                {
                    ResourceType = type,
                    Interactions = Array(resource, "interaction").Select(i => Text(i, "code")).OfType<string>().Distinct().ToList(),
                    SearchParameters = Array(resource, "searchParam").Select(p => Text(p, "name")).OfType<string>().Distinct().ToList(),
                });
            }

            if (rest.TryGetProperty("security", out var securityElement) && securityElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var service in Array(securityElement, "service"))
                {
                    var code = Array(service, "coding").Select(c => Text(c, "code")).OfType<string>().FirstOrDefault()
                               ?? Text(service, "text");
                    if (code is not null && !security.Contains(code))
                    {
                        security.Add(code);
                    }
                }
            }
        }

        root.TryGetProperty("software", out var software);
        return new CapabilityClaimsObservation
        {
            FhirVersion = Text(root, "fhirVersion"),
            SoftwareName = software.ValueKind == JsonValueKind.Object ? Text(software, "name") : null,
            SoftwareVersion = software.ValueKind == JsonValueKind.Object ? Text(software, "version") : null,
            Resources = resources,
            SecurityServices = security,
        };
    }

    private static SmartDiscoveryObservation ReadSmart(Fetched fetched)
    {
        using var document = fetched.Succeeded ? ParseObject(fetched.Body) : null;
        if (document is null)
        {
            return new SmartDiscoveryObservation { Discovered = false };
        }

        var root = document.RootElement;
        return new SmartDiscoveryObservation
        {
            Discovered = true,
            Source = fetched.Url,
            AuthorizationEndpoint = Text(root, "authorization_endpoint"),
            TokenEndpoint = Text(root, "token_endpoint"),
            IntrospectionEndpoint = Text(root, "introspection_endpoint"),
            Capabilities = Strings(root, "capabilities"),
            GrantTypesSupported = Strings(root, "grant_types_supported"),
        };
    }

    private static OidcDiscoveryObservation ReadOidc(Fetched fetched)
    {
        using var document = fetched.Succeeded ? ParseObject(fetched.Body) : null;
        if (document is null)
        {
            return new OidcDiscoveryObservation { Discovered = false };
        }

        var root = document.RootElement;
        return new OidcDiscoveryObservation
        {
            Discovered = true,
            Issuer = Text(root, "issuer"),
            JwksUri = Text(root, "jwks_uri"),
            AudiencesSupported = Strings(root, "audiences_supported"),
            ScopesSupported = Strings(root, "scopes_supported"),
            IdTokenSigningAlgValuesSupported = Strings(root, "id_token_signing_alg_values_supported"),
            ResponseTypesSupported = Strings(root, "response_types_supported"),
        };
    }

    private static JwksObservation ReadJwks(Fetched fetched)
    {
        using var document = fetched.Succeeded ? ParseObject(fetched.Body) : null;
        if (document is null)
        {
            return new JwksObservation { Fetched = false };
        }

        var keys = new List<PublishedKeyObservation>();
        foreach (var key in Array(document.RootElement, "keys"))
        {
            // A key whose public members cannot be read has no identity to compare, so it is left out.
            if (Thumbprint(key) is not { } thumbprint)
            {
                continue;
            }

            keys.Add(new PublishedKeyObservation
            {
                KeyId = Text(key, "kid") ?? thumbprint,
                KeyType = Text(key, "kty"),
                Algorithm = Text(key, "alg"),
                Use = Text(key, "use"),
                PublicKeyThumbprint = thumbprint,
            });
        }

        return new JwksObservation { Fetched = true, Keys = keys };
    }

    /// <summary>SHA-256 over the key's SubjectPublicKeyInfo, uppercase hex; null when the JWK is not a readable RSA or EC public key.</summary>
    private static string? Thumbprint(JsonElement jwk)
    {
        try
        {
            byte[] spki;
            switch (Text(jwk, "kty"))
            {
                case "RSA" when Text(jwk, "n") is { } n && Text(jwk, "e") is { } e:
                    using (var rsa = RSA.Create())
                    {
                        rsa.ImportParameters(new RSAParameters { Modulus = Base64Url(n), Exponent = Base64Url(e) });
                        spki = rsa.ExportSubjectPublicKeyInfo();
                    }

                    break;
                case "EC" when Text(jwk, "x") is { } x && Text(jwk, "y") is { } y && Curve(Text(jwk, "crv")) is { } curve:
                    using (var ec = ECDsa.Create(new ECParameters { Curve = curve, Q = new ECPoint { X = Base64Url(x), Y = Base64Url(y) } }))
                    {
                        spki = ec.ExportSubjectPublicKeyInfo();
                    }

                    break;
                default:
                    return null;
            }

            return Convert.ToHexString(SHA256.HashData(spki));
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            return null;
        }
    }

    private static ECCurve? Curve(string? name) => name switch
    {
        "P-256" => ECCurve.NamedCurves.nistP256,
        "P-384" => ECCurve.NamedCurves.nistP384,
        "P-521" => ECCurve.NamedCurves.nistP521,
        _ => null,
    };

    private static byte[] Base64Url(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '='));
    }

    private async Task<TransportPostureObservation> ObserveTransportAsync(string baseUrl, TimeSpan timeout, CancellationToken ct)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            return TransportPostureObservation.NotAttempted(uri?.Scheme ?? "unknown");
        }

        if (DriftProbeUrlGuard.Refuse(baseUrl) is { } reason)
        {
            return new TransportPostureObservation { Scheme = uri.Scheme, HandshakeCompleted = false, HandshakeFailure = $"Not attempted: {reason}." };
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(timeout);
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(uri.IdnHost, uri.Port, linked.Token).ConfigureAwait(false);
            var chainErrors = SslPolicyErrors.None;
            await using var tls = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false, (_, _, _, errors) =>
            {
                // The handshake is completed whatever the chain says, so an untrusted certificate
                // is observed and reported rather than hidden behind a failed connection.
                chainErrors = errors;
                return true;
            });
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = uri.IdnHost }, linked.Token).ConfigureAwait(false);
            using var certificate = tls.RemoteCertificate is { } remote ? new X509Certificate2(remote) : null;
            return new TransportPostureObservation
            {
                Scheme = uri.Scheme,
                HandshakeCompleted = true,
                NegotiatedProtocol = tls.SslProtocol.ToString(),
                CertificateTrusted = chainErrors == SslPolicyErrors.None,
                CertificateSubject = certificate?.Subject,
                CertificateIssuer = certificate?.Issuer,
                CertificateThumbprint = certificate?.GetCertHashString(HashAlgorithmName.SHA256),
                CertificateNotAfter = certificate is null ? null : new DateTimeOffset(certificate.NotAfter.ToUniversalTime()),
            };
        }
        catch (Exception exception) when (exception is SocketException or IOException or System.Security.Authentication.AuthenticationException ||
                                          exception is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return new TransportPostureObservation
            {
                Scheme = uri.Scheme,
                HandshakeCompleted = false,
                HandshakeFailure = exception is OperationCanceledException ? "The handshake did not complete in time." : exception.Message,
            };
        }
    }

    private async Task<RedirectBehaviorObservation> ObserveRedirectsAsync(HttpClient client, string baseUrl, TimeSpan timeout, CancellationToken ct)
    {
        var hops = new List<RedirectHop>();
        var current = baseUrl;
        for (var hop = 0; hop < MaxRedirectHops; hop++)
        {
            var fetched = await FetchAsync(client, current, timeout, ct).ConfigureAwait(false);
            if (fetched.StatusCode is not (301 or 302 or 303 or 307 or 308) || fetched.Location is not { } next)
            {
                break;
            }

            hops.Add(new RedirectHop { FromUrl = current, ToUrl = next, StatusCode = fetched.StatusCode.Value });
            current = next;
            // A hop off the commissioned host is reported, never followed.
            if (!DriftProbeUrlGuard.IsSameHost(baseUrl, next))
            {
                break;
            }
        }

        return new RedirectBehaviorObservation { RequestedUrl = baseUrl, FinalUrl = current, Hops = hops };
    }

    private static JsonDocument? ParseObject(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                return document;
            }

            document.Dispose();
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static IEnumerable<JsonElement> Array(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().ToList()
            : [];

    private static IReadOnlyList<string> Strings(JsonElement element, string name) =>
        Array(element, name).Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>One GET's outcome. A null status code means no HTTP answer arrived.</summary>
    private sealed record Fetched(
        string Url,
        int? StatusCode,
        string? ContentType,
        string? Location,
        string? Body,
        string? Failure,
        int ElapsedMilliseconds,
        bool Refused = false)
    {
        public bool Succeeded => StatusCode is >= 200 and <= 299;
    }
}
