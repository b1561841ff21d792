namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Body of POST /loft/silences. The route checks Name and that EndUtc is after StartUtc;
/// leaving AffectedRules out gives an empty list.
/// </summary>
public record CreateSilenceApiRequest
{
    public string Name { get; init; } = string.Empty;
    public DateTime StartUtc { get; init; }
    public DateTime EndUtc { get; init; }
    public string? Reason { get; init; }
    public List<string>? AffectedRules { get; init; }
}
