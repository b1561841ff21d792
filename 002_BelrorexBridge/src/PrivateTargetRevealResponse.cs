namespace Belrorex.Bridge;
/// <summary>
/// Record naming a provider, with an Endpoint that may be null.
/// </summary>
public record PrivateTargetRevealResponse
{
    public required string Provider { get; init; }
    public string? Endpoint { get; init; }
}
