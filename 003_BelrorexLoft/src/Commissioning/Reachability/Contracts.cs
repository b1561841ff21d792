using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belrorex.Loft.Commissioning.Drift;

namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// One external dependency a Loft commission declares it relies on.
/// </summary>
public sealed record LoftDependency
{
    public required string DependencyId { get; init; }

    /// <summary>
    /// The digest hashes this as its integer value, so renumbering or reordering the enum members
    /// changes every stored digest.
    /// </summary>
    public required LoftDependencyKind Kind { get; init; }

    /// <summary>
    /// The digest trims this, so a target differing only by surrounding whitespace keeps the same
    /// digest.
    /// </summary>
    public required string Target { get; init; }

    public string? CredentialKey { get; init; }

    /// <summary>
    /// The digest hashes this by member name, so renaming a provider member changes digests; null
    /// and absent hash alike.
    /// </summary>
    public DatastoreProvider? Provider { get; init; }

    public string? Description { get; init; }

    public required DateTimeOffset DeclaredAtUtc { get; init; }

    /// <summary>
    /// Digest of this dependency's own identity; the description and declaration time are not part of it.
    /// </summary>
    public string ScopeDigest() =>
        "scope-v1:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new object?[]
            {
                1,
                DependencyId,
                (int)Kind,
                Target?.Trim(),
                CredentialKey,
                Provider?.ToString()
            })))).ToLowerInvariant();
}

/// <summary>
/// One persisted scheduled-sweep run.
/// </summary>
public sealed record ReachabilityRunRecord
{
    public required string CommissionId { get; init; }

    public required ReachabilityRunOutcome Outcome { get; init; }

    public required DateTimeOffset AttemptedAtUtc { get; init; }

    public string? ScheduleCode { get; init; }

    public required string ScheduleDetail { get; init; }

    public DateTimeOffset? NextEligibleAtUtc { get; init; }

    public ReachabilitySweep? Sweep { get; init; }

    /// <summary>
    /// These are derived from Sweep and not serialized, so they always match it after a JSON round
    /// trip.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<ReachabilityAlert> Alerts =>
        Sweep?.Alerts ?? Array.Empty<ReachabilityAlert>();

    [JsonIgnore]
    public IReadOnlyList<ReachabilityLimit> Limits =>
        Sweep?.Limits ?? Array.Empty<ReachabilityLimit>();

    /// <summary>
    /// Zero when Sweep is null; alerts with other classifications count toward neither total.
    /// </summary>
    [JsonIgnore]
    public int BreakingCount => Alerts.Count(
        alert => alert.Classification == MetadataDriftClassification.Breaking);

    [JsonIgnore]
    public int BenignCount => Alerts.Count(
        alert => alert.Classification == MetadataDriftClassification.Benign);

    public string ToJson() => MetadataDriftJson.Serialize(this);

    public static ReachabilityRunRecord FromJson(string json) =>
        MetadataDriftJson.Deserialize<ReachabilityRunRecord>(json);
}

/// <summary>
/// A Loft commission together with its most recent reachability run, for display.
/// </summary>
public sealed record LoftReachabilityStatus(
    LoftCommission Commission,
    ReachabilityRunRecord? LastRun);
