namespace Belrorex.Core.Generation;

/// <summary>
/// A value a caller pins for one generation run: every generated message holds it at its field.
/// </summary>
public sealed record AdhocLockedValue
{
    /// <summary>The field, as <c>PID.5</c>, <c>PID-5.1</c> or <c>MSH.3</c>.</summary>
    public required string FieldPath { get; init; }

    public required string Value { get; init; }

    /// <summary>The HL7 data type the caller meant the value as, when given.</summary>
    public string? DataType { get; init; }
}
