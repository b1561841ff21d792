using System.Security.Cryptography;
using System.Text.Json;
using Belrorex.Core;
using Belrorex.Core.Domain.Intelligence;
using Microsoft.IdentityModel.Tokens;

namespace Belrorex.Bridge.Services.LumenAdmin;

/// <summary>
/// The organization policy a verified envelope carries. An envelope is
/// <c>{"keyId", "payload": base64url(JSON), "signature": base64url(RS256 over the payload bytes)}</c>;
/// the payload names the tenant and device it was issued to, its revision, when to refresh and how
/// long it may be used offline, the policy settings and the signed credential references.
/// </summary>
public sealed record LumenManagedPolicy
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public required string TenantId { get; init; }
    public required string DeviceId { get; init; }
    public required long Revision { get; init; }
    public DateTimeOffset? IssuedAt { get; init; }
    public DateTimeOffset? RefreshAfter { get; init; }
    public DateTimeOffset? OfflineGraceUntil { get; init; }

    /// <summary>The policy settings, e.g. <c>maxLocus</c>.</summary>
    public JsonElement? Policy { get; init; }
    public IReadOnlyList<ProviderCredentialReference> CredentialReferences { get; init; } = [];

    /// <summary>SHA-256 of the signed payload bytes.</summary>
    public string ContentHash { get; init; } = string.Empty;

    /// <summary>The egress ceiling the policy sets (<c>maxLocus</c>: loopback, private or public), or null.</summary>
    public NetworkLocus? MaxLocus =>
        Policy is { ValueKind: JsonValueKind.Object } policy &&
        policy.TryGetProperty("maxLocus", out var value) && value.ValueKind == JsonValueKind.String &&
        Enum.TryParse<NetworkLocus>(value.GetString(), ignoreCase: true, out var locus)
            ? locus
            : null;

    /// <summary>fresh before <see cref="RefreshAfter"/>, stale until <see cref="OfflineGraceUntil"/>, expired after.</summary>
    public string Freshness(DateTimeOffset now) =>
        RefreshAfter is null || now < RefreshAfter ? "fresh"
        : OfflineGraceUntil is null || now < OfflineGraceUntil ? "stale"
        : "expired";

    /// <summary>The policy of <paramref name="envelope"/> once it verifies under <paramref name="trust"/> and names <paramref name="enrollment"/>'s tenant and device.</summary>
    public static Result<LumenManagedPolicy> Verify(JsonElement envelope, LumenManagedTrust trust, LumenManagedEnrollment enrollment)
    {
        try
        {
            var keyId = envelope.GetProperty("keyId").GetString();
            if (!string.Equals(keyId, trust.KeyId, StringComparison.Ordinal) || trust.Algorithm != "RS256")
                return Invalid("The policy envelope is not signed by the pinned control-plane key.");

            var payload = Base64UrlEncoder.DecodeBytes(envelope.GetProperty("payload").GetString());
            var signature = Base64UrlEncoder.DecodeBytes(envelope.GetProperty("signature").GetString());
            using var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Base64UrlEncoder.DecodeBytes(trust.PublicJwk.GetProperty("n").GetString()),
                Exponent = Base64UrlEncoder.DecodeBytes(trust.PublicJwk.GetProperty("e").GetString()),
            });
            if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return Invalid("The policy envelope signature does not verify.");

            var policy = JsonSerializer.Deserialize<LumenManagedPolicy>(payload, JsonOptions);
            if (policy is null)
                return Invalid("The policy envelope has no payload.");
            if (!string.Equals(policy.TenantId, enrollment.TenantId, StringComparison.Ordinal) ||
                !string.Equals(policy.DeviceId, enrollment.DeviceId, StringComparison.Ordinal))
                return Invalid("The policy envelope was issued to another tenant or device.");

            return Result<LumenManagedPolicy>.Success(policy with
            {
                ContentHash = "sha256:" + Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant(),
            });
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or ArgumentException or CryptographicException)
        {
            return Invalid("The policy envelope is malformed.");
        }
    }

    private static Result<LumenManagedPolicy> Invalid(string message) =>
        Result<LumenManagedPolicy>.Failure(Error.Create("POLICY_ENVELOPE_INVALID", message));
}
