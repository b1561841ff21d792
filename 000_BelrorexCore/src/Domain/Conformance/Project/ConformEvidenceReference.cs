namespace Belrorex.Core.Domain.Conformance.Project;

/// <summary>Where a run's evidence is kept.</summary>
public sealed record ConformEvidenceReference
{
    /// <summary>The evidence location (a path or URI).</summary>
    public required string Uri { get; init; }

    /// <summary>The evidence's SHA-256 (hex), when known.</summary>
    public string? Sha256 { get; init; }
}
