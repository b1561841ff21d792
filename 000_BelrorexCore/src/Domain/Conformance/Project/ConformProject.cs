namespace Belrorex.Core.Domain.Conformance.Project;

/// <summary>
/// A persistent conformance project: the endpoints it tests, the pack it commits to and its runs.
/// </summary>
public sealed record ConformProject
{
    /// <summary>The project id.</summary>
    public required string ProjectId { get; init; }

    /// <summary>The project name.</summary>
    public required string Name { get; init; }

    /// <summary>When the project was created.</summary>
    public required DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>When the project last changed.</summary>
    public required DateTimeOffset UpdatedAtUtc { get; init; }

    /// <summary>The committed pack; null until one is committed.</summary>
    public ConformPackSelection? Pack { get; init; }

    /// <summary>The endpoints under test.</summary>
    public IReadOnlyList<ConformProjectEndpoint> Endpoints { get; init; } = [];

    /// <summary>The runs, oldest first.</summary>
    public IReadOnlyList<ConformProjectRun> Runs { get; init; } = [];

    /// <summary>A new, empty project.</summary>
    public static ConformProject Create(string projectId, string name, DateTimeOffset now) => new()
    {
        ProjectId = projectId,
        Name = name,
        CreatedAtUtc = now,
        UpdatedAtUtc = now,
    };
}
