using System.Text.Json.Serialization;
using Belrorex.Loft.Commissioning.Drift;

namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// A reachability evidence record, persisted beside the drift report it
/// accompanies. Authorship lives here, in the schema, not only in prose.
/// </summary>
public sealed record DependencyReachabilityBaseline
{
    /// <summary>
    /// The current schema version.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// Records built in code get the current version; the stored value tells apart records written
    /// under an older schema.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>
    /// C# required members are also enforced by System.Text.Json, so a stored record missing this
    /// value fails to load.
    /// </summary>
    public required string CommissionId { get; init; }

    public required DateTimeOffset ObservedAtUtc { get; init; }

    /// <summary>
    /// JsonRequired makes a document without an Observations property fail to deserialize instead
    /// of quietly taking the empty default; an explicit empty array is still accepted.
    /// </summary>
    [JsonRequired]
    public IReadOnlyList<DependencyObservation> Observations { get; init; } = [];

    /// <summary>
    /// Goes through the drift serializer, so this record and its drift report share one set of JSON
    /// settings.
    /// </summary>
    public string ToJson() => MetadataDriftJson.Serialize(this);

    public static DependencyReachabilityBaseline FromJson(string json) =>
        MetadataDriftJson.Deserialize<DependencyReachabilityBaseline>(json);
}

/// <summary>
/// Everything one probe run needs that is not the dependency itself. Immutable,
/// passed by value; the classifier is the system's single clock read and passes
/// <see cref="NowUtc"/> in, keeping the windows deterministic under test.
/// </summary>
public readonly record struct DependencyProbeContext(
    TimeSpan RequestTimeout,
    DateTimeOffset NowUtc,
    IDependencyCredentialReader Credentials);

/// <summary>
/// A network endpoint, keyed by host and port rather than by a Uri because one
/// socket serves several kinds, and the Uri's port folds away a default.
/// </summary>
public readonly record struct DependencyHostPort(string Host, int Port);

/// <summary>
/// What opening a datastore session produced, independent of the driver.
/// </summary>
public readonly record struct DatastoreSessionResult(
    DatastoreSessionOutcome Outcome,
    string? ServerVersion,
    string? Detail);
