/*
 * Immutable record that shapes one alert for output, carrying message counts, source identifiers,
 * text and structured details, and an acknowledgement flag that defaults to false.
 */
namespace Belrorex.Bridge.Contracts;

public record AlertResponse
{
    public required string Id { get; init; }
    public required string FilePath { get; init; }
    public required string Severity { get; init; }
    public required string Summary { get; init; }
    public required DateTime Timestamp { get; init; }
    public required int ErrorCount { get; init; }
    public required int WarningCount { get; init; }
    public string? MessageType { get; init; }
    public string? SendingApplication { get; init; }
    public string? InterfaceId { get; init; }
    public string? AlertKind { get; init; }
    /// <summary>
    /// Starts as an empty list; record equality compares this list by reference, not by contents.
    /// </summary>
    public List<string> Details { get; init; } = [];
    public AlertDetailsPayload? StructuredDetails { get; init; }
    public bool Acknowledged { get; init; }
}
