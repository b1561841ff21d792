namespace Belrorex.Core.Application.Services.Intelligence.Agent;

/// <summary>The database seed target the user disclosed for an agent run, with its estimated size.</summary>
public sealed record DisclosedSeedTarget
{
    public required string Summary { get; init; }
    public required string Fingerprint { get; init; }
    public required string WriteStrategy { get; init; }
    public required string SyntheticPrefix { get; init; }
    public long TotalRowEstimate { get; init; }
    public bool DestructiveReplacementAuthorized { get; init; }
    public string? ConnectionString { get; init; }
    public string? Provider { get; init; }
    public IReadOnlyList<DisclosedSeedTableEstimate> TableEstimates { get; init; } = [];
}

/// <summary>Estimated rows for one table of a <see cref="DisclosedSeedTarget"/>.</summary>
public sealed record DisclosedSeedTableEstimate
{
    public required string TableName { get; init; }
    public required string IdColumn { get; init; }
    public long RowEstimate { get; init; }
}
