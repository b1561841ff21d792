namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Answer of a reload route: what was reloaded and how many entries the configuration now holds.
/// </summary>
public record ReloadResponse
{
    public required string Message { get; init; }
    public int Count { get; init; }
}
