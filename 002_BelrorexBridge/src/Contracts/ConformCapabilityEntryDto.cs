namespace Belrorex.Bridge.Contracts;

/// <summary>
/// One capability-statement entry handed to the client-side conform engine:
/// the resource type, its declared US Core profile, and whether that profile
/// is a US-Core REQUIRED profile.
/// </summary>
public record ConformCapabilityEntryDto
{
    public required string ResourceType { get; init; }

    public required string DeclaredProfile { get; init; }

    /// <summary>
    /// Required, so each entry must set this flag explicitly instead of defaulting to false.
    /// </summary>
    public required bool IsRequiredProfile { get; init; }
}
