namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Envelope recipe export/verify/render endpoints return on failure:
/// { "error": "reason-or-message" }.
/// </summary>
public sealed record RecipeErrorResponse
{
    /// <summary>
    /// Must be set at construction; deserializing JSON without it fails.
    /// </summary>
    public required string Error { get; init; }
}
