/*
 * Describes where a message's correlation keys are found: a primary, patient and account key plus
 * named extras, each given by a locator that pairs a kind (HL7 path, metadata key or literal) with
 * a string value.
 */
namespace Belrorex.Loft.Correlation;

public record CorrelationKeySpec
{
    public CorrelationKeyLocator? Primary { get; init; }

    public CorrelationKeyLocator? Patient { get; init; }

    public CorrelationKeyLocator? Account { get; init; }

    public Dictionary<string, CorrelationKeyLocator> Additional { get; init; } = [];

    /// <summary>
    /// The expression body builds a new spec and dictionary on every read, so a caller editing the
    /// result never changes later defaults.
    /// </summary>
    public static CorrelationKeySpec DefaultHl7V2 => new()
    {
        Primary = CorrelationKeyLocator.Hl7Path("MSH.10"),
        Patient = CorrelationKeyLocator.Hl7Path("PID.3.1"),
        Account = CorrelationKeyLocator.Hl7Path("PID.18"),
        Additional = new Dictionary<string, CorrelationKeyLocator>
        {
            ["encounter"] = CorrelationKeyLocator.Hl7Path("PV1.19")
        }
    };
}

/// <summary>
/// Value is read according to Kind; a default-constructed locator has a null Value.
/// </summary>
public readonly record struct CorrelationKeyLocator
{
    public CorrelationKeyLocatorKind Kind { get; init; }

    public string Value { get; init; }

    public static CorrelationKeyLocator Hl7Path(string path) => new() { Kind = CorrelationKeyLocatorKind.Hl7Path, Value = path };

    public static CorrelationKeyLocator MetadataKey(string key) => new() { Kind = CorrelationKeyLocatorKind.MetadataKey, Value = key };

    public static CorrelationKeyLocator Literal(string literal) => new() { Kind = CorrelationKeyLocatorKind.Literal, Value = literal };
}
