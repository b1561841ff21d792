namespace Belrorex.Core.Domain.Conformance.Project;

/// <summary>A conform plan one app deposits for another to import.</summary>
public sealed record ConformHandoff
{
    /// <summary>The handoff id (server-owned).</summary>
    public required string HandoffId { get; init; }

    /// <summary>The depositing app.</summary>
    public required string SourceApp { get; init; }

    /// <summary>When it was deposited.</summary>
    public required DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>The endpoints handed over.</summary>
    public IReadOnlyList<ConformHandoffEndpoint> Endpoints { get; init; } = [];

    /// <summary>What the source left out, and why.</summary>
    public IReadOnlyList<ConformHandoffOmission> Omissions { get; init; } = [];
}
