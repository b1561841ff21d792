namespace Belrorex.Core.Domain.Transformation.Entities;

/// <summary>
/// A guided multi-step message flow, e.g. an inpatient stay: admission, lab result, discharge.
/// </summary>
public sealed record WorkflowScenario
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public string? Description { get; init; }

    /// <summary>The standards the steps' messages are in.</summary>
    public IReadOnlyList<string> Standards { get; init; } = [];

    public IReadOnlyList<WorkflowStep> Steps { get; init; } = [];

    /// <summary>Free-form facts about the scenario, e.g. <c>category</c>.</summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; } = new Dictionary<string, string>();

    public IReadOnlyList<string> Tags { get; init; } = [];
}
