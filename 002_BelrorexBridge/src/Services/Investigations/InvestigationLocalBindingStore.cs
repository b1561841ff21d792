/*
 * Keeps an in-memory, time-limited registry that maps handles to local raw-artifact bindings, plus
 * short-lived rerun plans that hang off those bindings. Bind validates a request, makes the
 * artifact path absolute and stores a binding stamped with a fresh generation number. Resolve
 * checks the binding against caller expectations, rehashes the file on disk outside the lock, then
 * checks again under the lock that the same generation is still present and unexpired.
 * CreateRerunPlan uses that verified generation to refuse a plan if the binding was replaced in
 * the meantime. Dictionary access happens under one lock, and expired entries are pruned when Bind
 * or Resolve runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Belrorex.Bridge.Contracts;
using Belrorex.Core;

namespace Belrorex.Bridge.Services.Investigations;

public sealed class InvestigationLocalBindingStore
{
    /// <summary>
    /// Only lowercase hex is accepted, so a handle with uppercase letters is rejected rather than
    /// normalized.
    /// </summary>
    private static readonly Regex HandlePattern = new("^[a-f0-9]{32}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches the exact shape Resolve produces, "sha256:" plus 64 lowercase hex characters, so
    /// stored and computed digests can be compared byte for byte.
    /// </summary>
    private static readonly Regex DigestPattern = new("^sha256:[a-f0-9]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Allows 1 to 80 characters, with an alphanumeric first character.
    /// </summary>
    private static readonly Regex SafeLabelPattern = new("^[A-Za-z0-9][A-Za-z0-9 ._-]{0,79}$", RegexOptions.CultureInvariant);
    private static readonly Regex TokenPattern = new("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The set of operations a rerun plan may name; ordinal comparison makes the check
    /// case-sensitive.
    /// </summary>
    private static readonly IReadOnlySet<string> Operations = new HashSet<string>(StringComparer.Ordinal)
    {
        "validate", "diff", "replay-preview"
    };
    private const int MaximumBindings = 128;
    private const int MaximumPlans = 256;
    private readonly TimeProvider _timeProvider;
    private readonly object _gate = new();
    private readonly Dictionary<string, LocalBinding> _bindings = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LocalPlan> _plans = new(StringComparer.Ordinal);
    /// <summary>
    /// Only ever incremented under _gate, and pre-incremented, so the first binding gets 1 and 0
    /// never identifies a live binding.
    /// </summary>
    private long _generation;

    public InvestigationLocalBindingStore(TimeProvider timeProvider) => _timeProvider = timeProvider;

    public Result<InvestigationBindingStatus> Bind(string handle, InvestigationLocalBindingRequest request)
    {
        var validation = Validate(handle, request);
        if (validation.IsFailure)
        {
            return Result<InvestigationBindingStatus>.Failure(validation.Error);
        }

        string fullPath;
        try
        {
            // Resolves "." and ".." segments into an absolute path; it does not check that the
            // file exists.
            fullPath = Path.GetFullPath(request.RawArtifactPath);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Result<InvestigationBindingStatus>.Failure(Error.Create(
                "INVESTIGATION_BINDING_INVALID",
                "The local Investigation binding is malformed."));
        }

        var now = _timeProvider.GetUtcNow();
        // Validate has already limited TtlMinutes to 5 through 1440.
        var expiresAtUtc = now.AddMinutes(request.TtlMinutes);

        lock (_gate)
        {
            // Pruning first lets expired bindings free room before the capacity check.
            Prune(now);
            // Rebinding an existing handle replaces it even when the registry holds 128 entries.
            if (!_bindings.ContainsKey(handle) && _bindings.Count >= MaximumBindings)
            {
                return Result<InvestigationBindingStatus>.Failure(Error.Create(
                    "INVESTIGATION_BINDING_CAPACITY",
                    "The local Investigation binding registry is full."));
            }

            var generation = ++_generation;
            _bindings[handle] = new LocalBinding(
                handle,
                request.BundleId,
                request.SafeLabel,
                request.ProfileId,
                request.ProfileVersion,
                request.EnvironmentLabel,
                request.Endpoint,
                request.CredentialReference,
                fullPath,
                request.RawArtifactDigest,
                generation,
                expiresAtUtc);
            // Plans made against the previous binding for this handle are discarded, since they
            // refer to an older generation.
            RemovePlans(handle);
        }

        return Result<InvestigationBindingStatus>.Success(
            new InvestigationBindingStatus(handle, request.SafeLabel, true, expiresAtUtc));
    }

    public Result<InvestigationResolvedBinding> Resolve(
        string handle,
        InvestigationBindingExpectationRequest expectation) => Resolve(handle, expectation, out _);

    /// <summary>
    /// Also reports the verified generation so CreateRerunPlan can detect a rebind that happens
    /// after verification.
    /// </summary>
    private Result<InvestigationResolvedBinding> Resolve(
        string handle,
        InvestigationBindingExpectationRequest expectation,
        out long generation)
    {
        // Stays 0 on every failure path, a value no binding ever carries.
        generation = 0;
        LocalBinding binding;
        var now = _timeProvider.GetUtcNow();
        lock (_gate)
        {
            Prune(now);
            if (!_bindings.TryGetValue(handle, out binding!))
            {
                return Missing();
            }

            if (!Matches(binding, expectation))
            {
                return Mismatch();
            }
        }

        // File checks and hashing run outside the lock so a large file does not block other
        // callers.
        if (!File.Exists(binding.RawArtifactPath))
        {
            return Stale("The local raw artifact is no longer available.");
        }

        string digest;
        try
        {
            using var stream = File.OpenRead(binding.RawArtifactPath);
            // Lowercase hex matches the format DigestPattern enforces on the stored digest.
            digest = "sha256:" + Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch (IOException)
        {
            return Stale("The local raw artifact could not be verified.");
        }
        catch (UnauthorizedAccessException)
        {
            return Stale("The local raw artifact could not be verified.");
        }

        // Both strings are 71 ASCII bytes when the stored digest passed validation, so the
        // comparison covers every character.
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(digest),
                Encoding.ASCII.GetBytes(binding.RawArtifactDigest)))
        {
            return Stale("The local raw artifact changed after the binding was created.");
        }

        lock (_gate)
        {
            // The lock was released during hashing, so an Unbind, a rebind or an expiry may have
            // happened; a changed generation or past expiry makes the result stale.
            if (!_bindings.TryGetValue(handle, out var current)
                || current.Generation != binding.Generation
                || current.ExpiresAtUtc <= _timeProvider.GetUtcNow())
            {
                return Stale("The local Investigation binding changed or expired.");
            }
        }

        generation = binding.Generation;

        return Result<InvestigationResolvedBinding>.Success(new InvestigationResolvedBinding(
            binding.Handle,
            binding.BundleId,
            binding.SafeLabel,
            binding.ProfileId,
            binding.ProfileVersion,
            binding.EnvironmentLabel,
            binding.Endpoint,
            binding.CredentialReference,
            binding.RawArtifactPath,
            binding.RawArtifactDigest,
            binding.ExpiresAtUtc));
    }

    public Result<InvestigationRerunPlan> CreateRerunPlan(
        string handle,
        InvestigationRerunPlanRequest request)
    {
        // Checked before Resolve so an unsupported operation costs no file hash.
        if (!Operations.Contains(request.Operation))
        {
            return Result<InvestigationRerunPlan>.Failure(Error.Create(
                "INVESTIGATION_OPERATION_REFUSED",
                "The requested local Investigation operation is not supported."));
        }

        // The plan request itself serves as the expectation compared against the binding.
        var resolved = Resolve(handle, request, out var verifiedGeneration);
        if (resolved.IsFailure)
        {
            return Result<InvestigationRerunPlan>.Failure(resolved.Error);
        }

        var now = _timeProvider.GetUtcNow();
        // Plans last a fixed 10 minutes, but they are removed earlier if their binding expires, is
        // rebound or is unbound.
        var expiresAtUtc = now.AddMinutes(10);
        // 16 random bytes give a 32-character hex suffix after the "iplan_" prefix.
        var planId = "iplan_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        lock (_gate)
        {
            // Replacing is impossible because every plan id is new, so only pruning or removal
            // frees capacity.
            if (_plans.Count >= MaximumPlans)
            {
                return Result<InvestigationRerunPlan>.Failure(Error.Create(
                    "INVESTIGATION_PLAN_CAPACITY",
                    "The local Investigation plan registry is full."));
            }

            // A rebind between Resolve and this point raises the generation, e.g. verified 3
            // against current 4, and the plan is refused.
            if (!_bindings.TryGetValue(handle, out var binding) || binding.Generation != verifiedGeneration)
            {
                return Result<InvestigationRerunPlan>.Failure(
                    Stale("The local Investigation binding changed or expired.").Error);
            }

            _plans[planId] = new LocalPlan(planId, handle, binding.Generation, request.Operation, expiresAtUtc);
        }

        return Result<InvestigationRerunPlan>.Success(new InvestigationRerunPlan(
            planId,
            handle,
            request.BundleId,
            request.SafeLabel,
            request.ProfileId,
            request.ProfileVersion,
            request.Operation,
            true,
            expiresAtUtc));
    }

    /// <summary>
    /// Returns an inactive status with an empty label whether or not the handle was bound.
    /// </summary>
    public InvestigationBindingStatus Unbind(string handle)
    {
        lock (_gate)
        {
            _bindings.Remove(handle);
            RemovePlans(handle);
        }

        return new InvestigationBindingStatus(handle, string.Empty, false, _timeProvider.GetUtcNow());
    }

    /// <summary>
    /// ProfileId and ProfileVersion may be null, while the other text fields must be non-blank and
    /// within their length limits; the artifact path must be rooted.
    /// </summary>
    private static Result<bool> Validate(string handle, InvestigationLocalBindingRequest request)
    {
        if (!HandlePattern.IsMatch(handle)
            || !DigestPattern.IsMatch(request.BundleId)
            || !SafeLabelPattern.IsMatch(request.SafeLabel)
            || !ValidToken(request.ProfileId)
            || !ValidToken(request.ProfileVersion)
            || string.IsNullOrWhiteSpace(request.EnvironmentLabel)
            || request.EnvironmentLabel.Length > 80
            || string.IsNullOrWhiteSpace(request.Endpoint)
            || request.Endpoint.Length > 2048
            || string.IsNullOrWhiteSpace(request.CredentialReference)
            || request.CredentialReference.Length > 256
            || string.IsNullOrWhiteSpace(request.RawArtifactPath)
            || !Path.IsPathRooted(request.RawArtifactPath)
            || !DigestPattern.IsMatch(request.RawArtifactDigest)
            || request.TtlMinutes is < 5 or > 1440)
        {
            return Result<bool>.Failure(Error.Create(
                "INVESTIGATION_BINDING_INVALID",
                "The local Investigation binding is malformed."));
        }

        return Result<bool>.Success(true);
    }

    /// <summary>
    /// A null token counts as valid; only a non-null value must match TokenPattern.
    /// </summary>
    private static bool ValidToken(string? value) => value is null || TokenPattern.IsMatch(value);

    /// <summary>
    /// Only bundle, label and profile fields are compared; environment, endpoint and credential
    /// reference are not part of the expectation check.
    /// </summary>
    private static bool Matches(LocalBinding binding, InvestigationBindingExpectationRequest expectation) =>
        string.Equals(binding.BundleId, expectation.BundleId, StringComparison.Ordinal)
        && string.Equals(binding.SafeLabel, expectation.SafeLabel, StringComparison.Ordinal)
        && string.Equals(binding.ProfileId, expectation.ProfileId, StringComparison.Ordinal)
        && string.Equals(binding.ProfileVersion, expectation.ProfileVersion, StringComparison.Ordinal);

    /// <summary>
    /// Keys are copied into arrays before removal because changing a Dictionary while enumerating
    /// it throws.
    /// </summary>
    private void Prune(DateTimeOffset now)
    {
        // Removing an expired binding also drops its plans, even ones whose own ten-minute window
        // has not passed.
        foreach (var key in _bindings.Where(entry => entry.Value.ExpiresAtUtc <= now).Select(entry => entry.Key).ToArray())
        {
            _bindings.Remove(key);
            RemovePlans(key);
        }

        foreach (var key in _plans.Where(entry => entry.Value.ExpiresAtUtc <= now).Select(entry => entry.Key).ToArray())
        {
            _plans.Remove(key);
        }
    }

    /// <summary>
    /// Linear scan over all plans, bounded by the 256-plan cap.
    /// </summary>
    private void RemovePlans(string handle)
    {
        foreach (var key in _plans.Where(entry => entry.Value.Handle == handle).Select(entry => entry.Key).ToArray())
        {
            _plans.Remove(key);
        }
    }

    /// <summary>
    /// Missing, Mismatch and Stale give callers distinct error codes for absent, contradicted and
    /// no-longer-valid bindings.
    /// </summary>
    private static Result<InvestigationResolvedBinding> Missing() => Result<InvestigationResolvedBinding>.Failure(
        Error.Create("INVESTIGATION_BINDING_NOT_FOUND", "No active local Investigation binding exists for this handle."));

    private static Result<InvestigationResolvedBinding> Mismatch() => Result<InvestigationResolvedBinding>.Failure(
        Error.Create("INVESTIGATION_BINDING_MISMATCH", "The hosted projection does not match the active local binding."));

    private static Result<InvestigationResolvedBinding> Stale(string message) => Result<InvestigationResolvedBinding>.Failure(
        Error.Create("INVESTIGATION_BINDING_STALE", message));

    /// <summary>
    /// Holds the validated request fields, the absolute artifact path, the generation assigned at
    /// bind time and the expiry.
    /// </summary>
    private sealed record LocalBinding(
        string Handle,
        string BundleId,
        string SafeLabel,
        string ProfileId,
        string ProfileVersion,
        string EnvironmentLabel,
        string Endpoint,
        string CredentialReference,
        string RawArtifactPath,
        string RawArtifactDigest,
        long Generation,
        DateTimeOffset ExpiresAtUtc);

    /// <summary>
    /// Ties a plan to its handle, the generation of the binding it was made from, and its own
    /// expiry.
    /// </summary>
    private sealed record LocalPlan(
        string PlanId,
        string Handle,
        long BindingGeneration,
        string Operation,
        DateTimeOffset ExpiresAtUtc);
}
