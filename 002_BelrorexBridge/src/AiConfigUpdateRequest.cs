/*
 * Immutable request record: Provider must be set when it is created, and every other setting may
 * stay null.
 */
namespace Belrorex.Bridge;
public record AiConfigUpdateRequest
{
    public required string Provider { get; init; }
    public string? ApiKey { get; init; }
    public string? Model { get; init; }
    public string? Endpoint { get; init; }
    public string? Locus { get; init; }
    public string? Deployment { get; init; }
    public string? ExpectedRevision { get; init; }
}
