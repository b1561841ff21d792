/*
 * Defines a named telemetry event with optional identifiers, a timestamp and a map of typed
 * property values. Each value holds exactly one of an enum string, a long number or a boolean,
 * tagged by Kind.
 */
namespace Belrorex.Bridge.Telemetry;

public sealed record BelrorexTelemetryEvent(
    string Name,
    IReadOnlyDictionary<string, TelemetryPropertyValue>? Properties = null,
    Guid? EventId = null,
    DateTimeOffset? OccurredAt = null,
    Guid? WorkspaceId = null);

/// <summary>
/// Factory methods are the only way to build a tagged value, and each fills the unused fields with
/// zero, false or null.
/// </summary>
public readonly record struct TelemetryPropertyValue
{
    private readonly string? _enumValue;
    private readonly long _numberValue;
    private readonly bool _boolValue;

    public TelemetryPropertyKind Kind { get; }

    private TelemetryPropertyValue(TelemetryPropertyKind kind, string? enumValue, long numberValue, bool boolValue)
    {
        Kind = kind;
        _enumValue = enumValue;
        _numberValue = numberValue;
        _boolValue = boolValue;
    }

    public static TelemetryPropertyValue Enum(string value) =>
        new(TelemetryPropertyKind.Enum, value, 0, false);

    public static TelemetryPropertyValue Number(long value) =>
        new(TelemetryPropertyKind.Number, null, value, false);

    public static TelemetryPropertyValue Bool(bool value) =>
        new(TelemetryPropertyKind.Bool, null, 0, value);

    /// <summary>
    /// Each accessor returns null unless Kind matches, so Number(0).AsBool yields null rather than
    /// false.
    /// </summary>
    public string? AsEnum => Kind == TelemetryPropertyKind.Enum ? _enumValue : null;

    public long? AsNumber => Kind == TelemetryPropertyKind.Number ? _numberValue : null;

    public bool? AsBool => Kind == TelemetryPropertyKind.Bool ? _boolValue : null;
}
