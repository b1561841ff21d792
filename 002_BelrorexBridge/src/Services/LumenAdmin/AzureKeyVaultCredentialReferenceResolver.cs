/*
 * Resolves "azure-key-vault" credential references into time-bounded leases. ResolveAsync checks
 * the feature switch and device identity, loads a descriptor, matches it against the request
 * audience, and records the newest version per reference. It then serves a cached copy or reads
 * the vault under a single semaphore. Three concurrent maps are shared: cached secret copies keyed
 * "referenceId:version", a per-reference health snapshot rewritten on every success or refusal,
 * and the latest observed version per reference. Cached secrets live in char arrays that are
 * zeroed whenever an entry is purged, rotated out, expired or disposed.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Belrorex.Bridge.Configuration;
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Bridge.Services.LumenAdmin;

/// <summary>
/// Resolves a bounded credential lease from the customer's Azure Key Vault.
/// Lumen stores only this non-secret metadata; the bridge authenticates as its
/// runtime identity and returns only short-lived derivative secret material.
/// </summary>
public sealed class AzureKeyVaultCredentialReferenceResolver
    : IAICredentialReferenceResolver, IAICredentialReferenceHealthSource, IDisposable
{
    public const string Kind = "azure-key-vault";

    private readonly LumenCredentialDescriptorStore _descriptors;
    private readonly IAzureKeyVaultSecretReader _reader;
    private readonly LumenCredentialConfiguration _configuration;
    private readonly TimeProvider _clock;
    private readonly ILogger<AzureKeyVaultCredentialReferenceResolver> _logger;
    /// <summary>
    /// One gate for all references, so vault reads on cache misses run one at a time across the
    /// whole resolver.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed by CacheKey; each value owns a private copy of secret characters and must be disposed
    /// when removed so the copy is zeroed.
    /// </summary>
    private readonly ConcurrentDictionary<string, CacheEntry> _cache = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, CredentialReferenceHealth> _health = new(StringComparer.Ordinal);
    /// <summary>
    /// Newest (Version, UpdatedAt) pair seen per ReferenceId; only a strictly later UpdatedAt
    /// replaces it.
    /// </summary>
    private readonly ConcurrentDictionary<string, VersionObservation> _latestVersions = new(StringComparer.Ordinal);

    public AzureKeyVaultCredentialReferenceResolver(
        LumenCredentialDescriptorStore descriptors,
        IAzureKeyVaultSecretReader reader,
        LumenCredentialConfiguration configuration,
        ILogger<AzureKeyVaultCredentialReferenceResolver> logger,
        TimeProvider? clock = null)
    {
        _descriptors = descriptors;
        _reader = reader;
        _configuration = configuration;
        _logger = logger;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Ordinal comparison, so the kind must match exactly in case; a null kind returns false.
    /// </summary>
    public bool Supports(string? kind) => string.Equals(kind, Kind, StringComparison.Ordinal);

    public async Task<Result<CredentialLease>> ResolveAsync(
        ProviderCredentialReference reference,
        CredentialResolutionContext context,
        CancellationToken cancellationToken = default)
    {
        if (!_configuration.CustomerVaultEnabled)
            return Failure(reference, "CUSTODY_MODE_DISABLED", "Customer-vault credential resolution is disabled.");

        // Checked before any descriptor load, so requests without tenant and device never reach
        // the store.
        if (string.IsNullOrWhiteSpace(context.TenantId) || string.IsNullOrWhiteSpace(context.DeviceId))
            return Failure(reference, "DEVICE_ENROLLMENT_REQUIRED", "An enrolled device identity is required for customer-vault credentials.");

        var loaded = await _descriptors.LoadAsync(reference.ReferenceId, cancellationToken);
        if (loaded.IsFailure)
            return Failure(reference, loaded.Error.Code, loaded.Error.Message);

        var descriptor = loaded.Value;
        var validation = Validate(reference, context, descriptor);
        if (validation is not null)
        {
            // A mismatched or revoked reference drops every cached version and the health snapshot
            // for its ReferenceId; Failure then writes a fresh snapshot.
            await PurgeAsync(reference, cancellationToken);
            return Failure(reference, validation.Code, validation.Message);
        }

        // Example: stored (v2, 10:00) and incoming (v1, 09:00) keeps v2, so v1 is refused and its
        // own cache entry is zeroed. Resending the stored pair passes because record equality
        // compares values.
        if (!ObserveVersion(reference))
        {
            RemoveVersion(reference);
            return Failure(
                reference,
                "CREDENTIAL_REFERENCE_INVALID",
                "An older or conflicting credential-reference version was refused.");
        }

        var cacheKey = CacheKey(reference);
        // Keeps only the accepted version cached, zeroing entries for earlier or conflicting
        // versions of the same reference.
        PurgeOtherVersions(reference.ReferenceId, cacheKey);

        var now = _clock.GetUtcNow();
        // Fast path without the gate; an entry is usable only while ExpiresAt is strictly after
        // now.
        if (_cache.TryGetValue(cacheKey, out var cached) && cached.ExpiresAt > now)
            return Lease(reference, cached.Material, cached.Version, now, cached.ExpiresAt);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Rechecked after waiting, because ObserveVersion runs outside the gate and another
            // call may have recorded a newer version meanwhile.
            if (!IsCurrentVersion(reference))
            {
                RemoveVersion(reference);
                return Failure(
                    reference,
                    "CREDENTIAL_REFERENCE_INVALID",
                    "An older or conflicting credential-reference version was refused.");
            }

            PurgeOtherVersions(reference.ReferenceId, cacheKey);
            // Clock re-read because the wait took time and another caller may have filled the
            // cache for this key.
            now = _clock.GetUtcNow();
            if (_cache.TryGetValue(cacheKey, out cached) && cached.ExpiresAt > now)
                return Lease(reference, cached.Material, cached.Version, now, cached.ExpiresAt);

            // Any expired entry for this key is zeroed before the read replaces it.
            RemoveExpired(cacheKey, now);
            var read = await _reader.ReadAsync(descriptor, reference.Version, cancellationToken);
            if (read.IsFailure)
                return Failure(reference, read.Error.Code, read.Error.Message, now);

            // The vault must return exactly the version the reference names; any other version is
            // refused.
            if (!string.Equals(read.Value.Version, reference.Version, StringComparison.Ordinal))
                return Failure(reference, "CREDENTIAL_REFERENCE_INVALID", "The vault version does not match the signed credential reference.", now);

            // Third check, since a newer version can be observed while ReadAsync is awaited.
            if (!IsCurrentVersion(reference))
                return Failure(
                    reference,
                    "CREDENTIAL_REFERENCE_INVALID",
                    "The credential reference rotated while its vault version was being resolved.",
                    now);

            // Lease end is the earlier of now plus the configured maximum and the vault's own
            // expiry. Example: now 12:00, maximum 15 minutes, vault expiry 12:05 gives 12:05; a
            // vault expiry of 11:59 fails as revoked.
            var expiresAt = now + _configuration.ResolveMaximumLease();
            if (read.Value.ExpiresAt is { } vaultExpiry && vaultExpiry < expiresAt) expiresAt = vaultExpiry;
            if (expiresAt <= now)
                return Failure(reference, "CREDENTIAL_REFERENCE_REVOKED", "The referenced vault secret is expired.", now);

            var entry = new CacheEntry(read.Value.Secret, read.Value.Version, expiresAt);
            _cache[cacheKey] = entry;
            _health[reference.ReferenceId] = new CredentialReferenceHealth
            {
                Status = "present",
                Version = read.Value.Version,
                CheckedAt = now,
                LeaseExpiresAt = expiresAt
            };
            _logger.LogInformation("Issued a bounded customer-vault credential lease for {Provider}; version metadata is healthy", context.ProviderId);
            return Lease(reference, entry.Material, entry.Version, now, entry.ExpiresAt);
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task<Result> PurgeAsync(ProviderCredentialReference reference, CancellationToken cancellationToken = default)
    {
        // The ":" suffix keeps reference "ab" from matching keys of "abc"; this always reports
        // success.
        foreach (var key in _cache.Keys.Where(key => key.StartsWith(reference.ReferenceId + ":", StringComparison.Ordinal)))
            if (_cache.TryRemove(key, out var entry)) entry.Dispose();
        _health.TryRemove(reference.ReferenceId, out _);
        return Task.FromResult(Result.Success());
    }

    public CredentialReferenceHealth GetHealth(ProviderCredentialReference reference)
    {
        // A reference marked revoked overrides any stored snapshot.
        if (reference.Status == "revoked")
            return new CredentialReferenceHealth { Status = "revoked", Version = reference.Version, ReasonCode = "CREDENTIAL_REFERENCE_REVOKED" };

        // With no snapshot, the reference's own status is reported, or "unavailable" with a reason
        // when customer-vault mode is off.
        return _health.TryGetValue(reference.ReferenceId, out var health)
            ? health
            : new CredentialReferenceHealth
            {
                Status = _configuration.CustomerVaultEnabled ? reference.Status : "unavailable",
                Version = reference.Version,
                ReasonCode = _configuration.CustomerVaultEnabled ? null : "CUSTODY_MODE_DISABLED"
            };
    }

    public void Dispose()
    {
        // Zeroes every cached secret before clearing the map and releasing the semaphore.
        foreach (var entry in _cache.Values) entry.Dispose();
        _cache.Clear();
        _gate.Dispose();
    }

    /// <summary>
    /// Returns null when valid. Kind, tenant, workspace and device must match ordinally, provider
    /// ignoring case, and UpdatedAt must be set; the revoked-version list is checked only after
    /// that.
    /// </summary>
    private static Error? Validate(
        ProviderCredentialReference reference,
        CredentialResolutionContext context,
        AzureKeyVaultCredentialDescriptor descriptor)
    {
        if (!string.Equals(descriptor.Kind, Kind, StringComparison.Ordinal)
            || !string.Equals(descriptor.ProviderId, context.ProviderId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(descriptor.TenantId, context.TenantId, StringComparison.Ordinal)
            || !string.Equals(descriptor.WorkspaceId, context.WorkspaceId, StringComparison.Ordinal)
            || !string.Equals(descriptor.DeviceId, context.DeviceId, StringComparison.Ordinal)
            || reference.UpdatedAt is null)
        {
            return Error.Create("CREDENTIAL_REFERENCE_INVALID", "The private resolver descriptor does not match the reference audience.");
        }

        return descriptor.RevokedVersions.Contains(reference.Version, StringComparer.Ordinal)
            ? Error.Create("CREDENTIAL_REFERENCE_REVOKED", "The referenced credential version was revoked.")
            : null;
    }

    private bool ObserveVersion(ProviderCredentialReference reference)
    {
        // UpdatedAt is non-null here because Validate refuses references without it.
        var candidate = new VersionObservation(reference.Version, reference.UpdatedAt!.Value);
        var observed = _latestVersions.AddOrUpdate(
            reference.ReferenceId,
            candidate,
            (_, current) => candidate.UpdatedAt > current.UpdatedAt ? candidate : current);

        return observed == candidate;
    }

    /// <summary>
    /// False when no version has been observed for this reference, or when the stored pair differs
    /// in version or timestamp.
    /// </summary>
    internal bool IsCurrentVersion(ProviderCredentialReference reference)
    {
        return _latestVersions.TryGetValue(reference.ReferenceId, out var current)
               && current == new VersionObservation(reference.Version, reference.UpdatedAt!.Value);
    }

    private Result<CredentialLease> Lease(
        ProviderCredentialReference reference,
        ReadOnlySpan<char> material,
        string version,
        DateTimeOffset now,
        DateTimeOffset expiresAt)
    {
        // Every successful lease, cached or fresh, refreshes the health snapshot with its version
        // and lease end.
        _health[reference.ReferenceId] = new CredentialReferenceHealth
        {
            Status = "present",
            Version = version,
            CheckedAt = now,
            LeaseExpiresAt = expiresAt
        };
        return CredentialLease.Create(material, version, now, expiresAt);
    }

    private Result<CredentialLease> Failure(
        ProviderCredentialReference reference,
        string code,
        string message,
        DateTimeOffset? checkedAt = null)
    {
        // Revoked code maps to "revoked", the three availability codes to "unavailable", and any
        // other code to "unhealthy".
        _health[reference.ReferenceId] = new CredentialReferenceHealth
        {
            Status = code == "CREDENTIAL_REFERENCE_REVOKED"
                ? "revoked"
                : code is "CUSTOMER_VAULT_UNAVAILABLE" or "VAULT_IDENTITY_UNAVAILABLE" or "CUSTODY_MODE_DISABLED"
                    ? "unavailable"
                    : "unhealthy",
            Version = reference.Version,
            CheckedAt = checkedAt ?? _clock.GetUtcNow(),
            ReasonCode = code
        };
        // Logs only provider and code, never the message or secret.
        _logger.LogWarning("Customer-vault credential resolution refused for {Provider} with {Code}", reference.ProviderId ?? "provider", code);
        return Result<CredentialLease>.Failure(Error.Create(code, message));
    }

    private void RemoveExpired(string cacheKey, DateTimeOffset now)
    {
        // Removal is attempted only after the entry is seen expired, and it is zeroed only if this
        // call removed it.
        if (_cache.TryGetValue(cacheKey, out var entry) && entry.ExpiresAt <= now && _cache.TryRemove(cacheKey, out entry))
            entry.Dispose();
    }

    private void RemoveVersion(ProviderCredentialReference reference)
    {
        if (_cache.TryRemove(CacheKey(reference), out var entry))
            entry.Dispose();
    }

    private void PurgeOtherVersions(string referenceId, string retainedKey)
    {
        foreach (var key in _cache.Keys.Where(key => key.StartsWith(referenceId + ":", StringComparison.Ordinal) && key != retainedKey))
            if (_cache.TryRemove(key, out var entry)) entry.Dispose();
    }

    private static string CacheKey(ProviderCredentialReference reference) => reference.ReferenceId + ":" + reference.Version;

    private sealed record VersionObservation(string Version, DateTimeOffset UpdatedAt);

    /// <summary>
    /// Copies the secret into its own array; after disposal Material is empty.
    /// </summary>
    private sealed class CacheEntry : IDisposable
    {
        private char[]? _material;
        public CacheEntry(ReadOnlySpan<char> material, string version, DateTimeOffset expiresAt)
        {
            _material = material.ToArray();
            Version = version;
            ExpiresAt = expiresAt;
        }

        public ReadOnlySpan<char> Material => _material ?? [];
        public string Version { get; }
        public DateTimeOffset ExpiresAt { get; }

        public void Dispose()
        {
            // The exchange lets exactly one caller take and zero the array, so repeated Dispose
            // calls do nothing.
            var value = Interlocked.Exchange(ref _material, null);
            if (value is not null) CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(value.AsSpan()));
        }
    }
}
