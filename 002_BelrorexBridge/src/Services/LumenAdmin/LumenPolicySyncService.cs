using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Belrorex.Bridge.Configuration;
using Belrorex.Core;
using Microsoft.IdentityModel.Tokens;

namespace Belrorex.Bridge.Services.LumenAdmin;

/// <summary>
/// Managed Lumen enrollment and policy sync against the account control plane
/// (<c>LumenAdmin:AccountBaseUrl</c>):
/// <list type="bullet">
/// <item><c>GET /api/organizations</c> with the signed-in account's bearer token lists its organizations;</item>
/// <item><c>POST /api/lumen/enrollments</c> (bearer token; tenant, device name and the device's public key)
/// enrolls this device and answers its id, status, a device grant, the policy signing key and a first
/// policy envelope;</item>
/// <item><c>POST /api/lumen/devices/{id}/sync</c> (device grant; highest accepted revision and a proof
/// signed with the device key) answers the status, a rotated grant and the current envelope;</item>
/// <item><c>DELETE /api/lumen/devices/{id}</c> (device grant) unenrolls.</item>
/// </list>
/// Errors come as <c>{"error": {"code", "message"}}</c>. Envelopes must verify under the key pinned at
/// enrollment, name this tenant and device, and never go below the highest accepted revision.
/// </summary>
public sealed class LumenPolicySyncService
{
    /// <summary>The device key is a software key in the owner-only managed state file.</summary>
    public const string KeyProtectionOwnerOnlyFile = "owner-only-file";

    private readonly LumenAdminConfiguration _configuration;
    private readonly LumenManagedStateStore _store;
    private readonly HttpClient _httpClient;
    private readonly TimeProvider _time;

    public LumenPolicySyncService(
        LumenAdminConfiguration configuration,
        LumenManagedStateStore store,
        HttpClient httpClient,
        TimeProvider? time = null)
    {
        _configuration = configuration;
        _store = store;
        _httpClient = httpClient;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The owner status of this device's managed enrollment; never carries secrets.</summary>
    public async Task<Result<LumenAdminStatus>> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        if (!_configuration.Enabled)
            return Result<LumenAdminStatus>.Success(Disabled());
        var state = await _store.LoadAsync(cancellationToken);
        return state.IsFailure
            ? Result<LumenAdminStatus>.Failure(state.Error)
            : Result<LumenAdminStatus>.Success(Status(state.Value));
    }

    /// <summary>The organizations the signed-in account may enroll this device into.</summary>
    public async Task<Result<IReadOnlyList<LumenOrganizationSummary>>> ListOrganizationsAsync(
        string accessToken, CancellationToken cancellationToken = default)
    {
        if (!_configuration.Enabled)
            return Result<IReadOnlyList<LumenOrganizationSummary>>.Failure(DisabledError());
        if (string.IsNullOrWhiteSpace(accessToken))
            return Result<IReadOnlyList<LumenOrganizationSummary>>.Failure(SignInRequired());

        using var request = new HttpRequestMessage(HttpMethod.Get, Url("api/organizations"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        var answer = await SendAsync(request, cancellationToken);
        if (answer.IsFailure)
            return Result<IReadOnlyList<LumenOrganizationSummary>>.Failure(answer.Error);

        var organizations = answer.Value.TryGetProperty("organizations", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(item => new LumenOrganizationSummary
            {
                Id = Text(item, "id") ?? string.Empty,
                Name = Text(item, "name") ?? string.Empty,
                Slug = Text(item, "slug") ?? string.Empty,
                Role = Text(item, "role") ?? string.Empty,
            }).ToList()
            : [];
        return Result<IReadOnlyList<LumenOrganizationSummary>>.Success(organizations);
    }

    /// <summary>Enrolls this device into <see cref="LumenEnrollmentRequest.TenantId"/> and stores the enrollment once its first envelope verifies.</summary>
    public async Task<Result<LumenAdminStatus>> EnrollAsync(LumenEnrollmentRequest enrollment, CancellationToken cancellationToken = default)
    {
        if (!_configuration.Enabled)
            return Result<LumenAdminStatus>.Failure(DisabledError());
        if (string.IsNullOrWhiteSpace(enrollment.AccessToken))
            return Result<LumenAdminStatus>.Failure(SignInRequired());
        if (string.IsNullOrWhiteSpace(enrollment.TenantId) || string.IsNullOrWhiteSpace(enrollment.DisplayName))
            return Result<LumenAdminStatus>.Failure(Error.Validation("tenantId and displayName are required."));

        var existing = await _store.LoadAsync(cancellationToken);
        if (existing.IsFailure)
            return Result<LumenAdminStatus>.Failure(existing.Error);
        if (existing.Value is { Enrollment.Status: not "revoked" })
            return Result<LumenAdminStatus>.Failure(Error.Create("DEVICE_ALREADY_ENROLLED",
                "This device is already enrolled; remove the local enrollment first."));

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var parameters = key.ExportParameters(includePrivateParameters: true);
        using var request = new HttpRequestMessage(HttpMethod.Post, Url("api/lumen/enrollments"))
        {
            Content = JsonContent.Create(new
            {
                tenantId = enrollment.TenantId,
                displayName = enrollment.DisplayName,
                devicePublicJwk = Jwk(parameters, includePrivate: false),
            }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", enrollment.AccessToken);
        var answer = await SendAsync(request, cancellationToken);
        if (answer.IsFailure)
            return Result<LumenAdminStatus>.Failure(answer.Error);

        var body = answer.Value;
        var deviceId = Text(body, "deviceId");
        var grant = Text(body, "deviceGrant");
        if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(grant) ||
            !body.TryGetProperty("trust", out var trustElement))
            return Result<LumenAdminStatus>.Failure(BadAnswer());

        LumenManagedTrust trust;
        try
        {
            trust = new LumenManagedTrust
            {
                Issuer = Text(trustElement, "issuer") ?? _configuration.AccountBaseUrl,
                KeyId = Text(trustElement, "keyId") ?? throw new JsonException("keyId"),
                Algorithm = Text(trustElement, "algorithm") ?? "RS256",
                PublicJwk = trustElement.GetProperty("publicJwk").Clone(),
            };
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return Result<LumenAdminStatus>.Failure(BadAnswer());
        }

        var now = _time.GetUtcNow();
        var managedEnrollment = new LumenManagedEnrollment
        {
            TenantId = enrollment.TenantId,
            DeviceId = deviceId,
            DeviceName = enrollment.DisplayName,
            Status = Text(body, "status") ?? "pending-approval",
            AccountBaseUrl = _configuration.AccountBaseUrl,
            EnrolledAt = now,
        };
        var state = new LumenManagedState
        {
            Enrollment = managedEnrollment,
            Trust = trust,
            DevicePrivateJwk = Jwk(parameters, includePrivate: true),
            DeviceGrant = grant,
            LastSyncAttemptAt = now,
        };
        CryptographicOperations.ZeroMemory(parameters.D);

        if (body.TryGetProperty("envelope", out var envelope) && envelope.ValueKind == JsonValueKind.Object)
        {
            var policy = LumenManagedPolicy.Verify(envelope, trust, managedEnrollment);
            if (policy.IsFailure)
                return Result<LumenAdminStatus>.Failure(policy.Error);
            state = state with { Envelope = envelope.Clone(), HighestAcceptedRevision = policy.Value.Revision, LastSyncedAt = now };
        }

        var saved = await _store.SaveAsync(state, cancellationToken);
        return saved.IsFailure
            ? Result<LumenAdminStatus>.Failure(saved.Error)
            : Result<LumenAdminStatus>.Success(Status(state));
    }

    /// <summary>Fetches the current policy envelope now and stores it once it verifies.</summary>
    public async Task<Result<LumenAdminStatus>> SyncAsync(CancellationToken cancellationToken = default)
    {
        if (!_configuration.Enabled)
            return Result<LumenAdminStatus>.Failure(DisabledError());
        var loaded = await _store.LoadAsync(cancellationToken);
        if (loaded.IsFailure)
            return Result<LumenAdminStatus>.Failure(loaded.Error);
        if (loaded.Value is not { } state)
            return Result<LumenAdminStatus>.Failure(Error.Create("DEVICE_ENROLLMENT_REQUIRED", "This device is not enrolled."));

        var now = _time.GetUtcNow();
        var timestamp = now.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        using var request = new HttpRequestMessage(HttpMethod.Post, Url($"api/lumen/devices/{Uri.EscapeDataString(state.Enrollment.DeviceId)}/sync"))
        {
            Content = JsonContent.Create(new
            {
                highestAcceptedRevision = state.HighestAcceptedRevision,
                proof = new { timestamp, signature = Proof(state, timestamp) },
            }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", state.DeviceGrant);
        var answer = await SendAsync(request, cancellationToken);
        if (answer.IsFailure)
        {
            var status = answer.Error.Code switch
            {
                "DEVICE_REVOKED" => "revoked",
                "DEVICE_SUSPENDED" => "suspended",
                "DEVICE_PENDING_APPROVAL" => "pending-approval",
                _ => state.Enrollment.Status,
            };
            await _store.SaveAsync(state with
            {
                Enrollment = state.Enrollment with { Status = status },
                LastSyncAttemptAt = now,
                LastErrorCode = answer.Error.Code,
                LastErrorMessage = answer.Error.Message,
            }, cancellationToken);
            return Result<LumenAdminStatus>.Failure(answer.Error);
        }

        var body = answer.Value;
        var updated = state with
        {
            Enrollment = state.Enrollment with { Status = Text(body, "status") ?? state.Enrollment.Status },
            DeviceGrant = Text(body, "deviceGrant") ?? state.DeviceGrant,
            LastSyncAttemptAt = now,
            LastErrorCode = null,
            LastErrorMessage = null,
        };
        if (body.TryGetProperty("envelope", out var envelope) && envelope.ValueKind == JsonValueKind.Object)
        {
            var policy = LumenManagedPolicy.Verify(envelope, state.Trust, state.Enrollment);
            if (policy.IsFailure || policy.Value.Revision < state.HighestAcceptedRevision)
            {
                var error = policy.IsFailure
                    ? policy.Error
                    : Error.Create("POLICY_ROLLBACK_REFUSED",
                        $"Policy revision {policy.Value.Revision} is older than the accepted revision {state.HighestAcceptedRevision}.");
                await _store.SaveAsync(state with { LastSyncAttemptAt = now, LastErrorCode = error.Code, LastErrorMessage = error.Message }, cancellationToken);
                return Result<LumenAdminStatus>.Failure(error);
            }

            updated = updated with { Envelope = envelope.Clone(), HighestAcceptedRevision = policy.Value.Revision, LastSyncedAt = now };
        }

        var saved = await _store.SaveAsync(updated, cancellationToken);
        return saved.IsFailure
            ? Result<LumenAdminStatus>.Failure(saved.Error)
            : Result<LumenAdminStatus>.Success(Status(updated));
    }

    /// <summary>Syncs when the device is enrolled and its policy is due for refresh; otherwise succeeds without a call.</summary>
    public async Task<Result> SyncIfDueAsync(CancellationToken cancellationToken = default)
    {
        if (!_configuration.Enabled)
            return Result.Success();
        var loaded = await _store.LoadAsync(cancellationToken);
        if (loaded.IsFailure)
            return Result.Failure(loaded.Error);
        if (loaded.Value is not { Enrollment.Status: not "revoked" } state)
            return Result.Success();
        var policy = AcceptedPolicy(state);
        if (policy is { RefreshAfter: { } refreshAfter } && _time.GetUtcNow() < refreshAfter)
            return Result.Success();

        var synced = await SyncAsync(cancellationToken);
        return synced.IsFailure ? Result.Failure(synced.Error) : Result.Success();
    }

    /// <summary>Unenrolls at the control plane when it can be reached, then removes the local enrollment and cached policy.</summary>
    public async Task<Result> DisconnectAsync(CancellationToken cancellationToken = default)
    {
        var loaded = await _store.LoadAsync(cancellationToken);
        if (loaded.IsSuccess && loaded.Value is { } state)
        {
            using var request = new HttpRequestMessage(HttpMethod.Delete,
                new Uri(new Uri(state.Enrollment.AccountBaseUrl.TrimEnd('/') + "/"), $"api/lumen/devices/{Uri.EscapeDataString(state.Enrollment.DeviceId)}"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", state.DeviceGrant);
            // The local removal goes ahead whether or not the control plane could be told.
            await SendAsync(request, cancellationToken);
        }

        return await _store.PurgeAsync(cancellationToken);
    }

    /// <summary>The verified policy of the stored envelope; null when the device is not enrolled or has none.</summary>
    public async Task<Result<LumenManagedPolicy?>> GetAcceptedPolicyAsync(CancellationToken cancellationToken = default)
    {
        var loaded = await _store.LoadAsync(cancellationToken);
        if (loaded.IsFailure)
            return Result<LumenManagedPolicy?>.Failure(loaded.Error);
        if (loaded.Value is not { Envelope: { } envelope } state)
            return Result<LumenManagedPolicy?>.Success(null);
        var policy = LumenManagedPolicy.Verify(envelope, state.Trust, state.Enrollment);
        return policy.IsFailure
            ? Result<LumenManagedPolicy?>.Failure(policy.Error)
            : Result<LumenManagedPolicy?>.Success(policy.Value);
    }

    /// <summary>Where the managed state is kept.</summary>
    public string StatePath => _store.Path;

    private LumenAdminStatus Status(LumenManagedState? state)
    {
        if (state is null)
            return new LumenAdminStatus { FeatureEnabled = true, ManagementMode = "unmanaged", Enrolled = false };

        var policy = AcceptedPolicy(state);
        return new LumenAdminStatus
        {
            FeatureEnabled = true,
            ManagementMode = "managed",
            Enrolled = state.Enrollment.Status == "active",
            TenantId = state.Enrollment.TenantId,
            DeviceId = state.Enrollment.DeviceId,
            DeviceName = state.Enrollment.DeviceName,
            DeviceStatus = state.Enrollment.Status,
            KeyProtection = state.Enrollment.KeyProtection,
            PolicyRevision = policy?.Revision,
            PolicyFreshness = policy?.Freshness(_time.GetUtcNow()) ?? "none",
            RefreshAfter = policy?.RefreshAfter,
            OfflineGraceUntil = policy?.OfflineGraceUntil,
            LastSyncedAt = state.LastSyncedAt,
            ReasonCode = state.LastErrorCode,
            Message = state.LastErrorMessage,
        };
    }

    private static LumenManagedPolicy? AcceptedPolicy(LumenManagedState state) =>
        state.Envelope is { } envelope && LumenManagedPolicy.Verify(envelope, state.Trust, state.Enrollment) is { IsSuccess: true } verified
            ? verified.Value
            : null;

    private LumenAdminStatus Disabled() => new()
    {
        FeatureEnabled = false,
        ManagementMode = "unmanaged",
        Enrolled = false,
        ReasonCode = "CUSTODY_MODE_DISABLED",
        Message = "Managed Lumen is disabled on this Bridge (LumenAdmin:Enabled).",
    };

    private static Error DisabledError() =>
        Error.Create("CUSTODY_MODE_DISABLED", "Managed Lumen is disabled on this Bridge (LumenAdmin:Enabled).");

    private static Error SignInRequired() =>
        Error.Create("ACCOUNT_SIGN_IN_REQUIRED", "Sign in to the account (Authorization: Bearer) first.");

    private static Error BadAnswer() =>
        Error.Create("CONTROL_PLANE_UNAVAILABLE", "The account control plane gave an answer that could not be read.");

    private Uri Url(string path) => new(new Uri(_configuration.AccountBaseUrl.TrimEnd('/') + "/"), path);

    private async Task<Result<JsonElement>> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            using var document = string.IsNullOrWhiteSpace(text) ? null : JsonDocument.Parse(text);
            var root = document?.RootElement.Clone() ?? default;
            if (response.IsSuccessStatusCode)
                return Result<JsonElement>.Success(root);

            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var error) && Text(error, "code") is { } code)
                return Result<JsonElement>.Failure(Error.Create(code, Text(error, "message") ?? code));
            return Result<JsonElement>.Failure(response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                ? Error.Create("ACCOUNT_SIGN_IN_REQUIRED", "The account control plane refused the credentials.")
                : Error.Create("CONTROL_PLANE_UNAVAILABLE", $"The account control plane answered {(int)response.StatusCode}."));
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException ||
                                   (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return Result<JsonElement>.Failure(Error.Create("CONTROL_PLANE_UNAVAILABLE", "The account control plane could not be reached."));
        }
    }

    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static JsonElement Jwk(ECParameters parameters, bool includePrivate)
    {
        var jwk = new Dictionary<string, string>
        {
            ["kty"] = "EC",
            ["crv"] = "P-256",
            ["x"] = Base64UrlEncoder.Encode(parameters.Q.X!),
            ["y"] = Base64UrlEncoder.Encode(parameters.Q.Y!),
        };
        if (includePrivate)
            jwk["d"] = Base64UrlEncoder.Encode(parameters.D!);
        return JsonSerializer.SerializeToElement(jwk);
    }

    /// <summary>ES256 over <c>{deviceId}.{timestamp}</c> with the device key.</summary>
    private static string Proof(LumenManagedState state, string timestamp)
    {
        using var key = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = Base64UrlEncoder.DecodeBytes(state.DevicePrivateJwk.GetProperty("x").GetString()),
                Y = Base64UrlEncoder.DecodeBytes(state.DevicePrivateJwk.GetProperty("y").GetString()),
            },
            D = Base64UrlEncoder.DecodeBytes(state.DevicePrivateJwk.GetProperty("d").GetString()),
        });
        var signature = key.SignData(Encoding.UTF8.GetBytes($"{state.Enrollment.DeviceId}.{timestamp}"), HashAlgorithmName.SHA256);
        return Base64UrlEncoder.Encode(signature);
    }
}
