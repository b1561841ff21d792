namespace Belrorex.Bridge.Contracts;

/// <summary>
/// A recipe rule violation surfaced at the web API boundary. Shape is deliberately
/// decoupled from <c>ReceivedMessages.RuleViolationRecord</c> so the HTTP contract can
/// evolve independently of the internal storage model.
/// </summary>
public sealed record RecipeViolationResponse
{
    /// <summary>
    /// Both members are required, so an initializer that omits either fails to compile.
    /// </summary>
    public required string RuleId { get; init; }
    public required string Message { get; init; }
}
