namespace Belrorex.Loft.Sources.Mirth;

/// <summary>
/// A channel as listed by Mirth's <c>/api/channels</c>.
/// </summary>
public record MirthChannel
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public string? Description { get; init; }

    public int Revision { get; init; }
}
