namespace Belrorex.Bridge.Telemetry;

/// <summary>
/// Schema of one bounded property of a paid-value event.
/// </summary>
public sealed record PaidValuePropertyDefinition(
    bool Required,
    IReadOnlySet<string> AllowedValues);

/// <summary>
/// Schema of a paid-value event: the owning product, the conversion moment
/// and its bounded properties.
/// </summary>
public sealed record PaidValueEventDefinition(
    string Product,
    PaidValueMoment Moment,
    IReadOnlyDictionary<string, PaidValuePropertyDefinition> Properties);
