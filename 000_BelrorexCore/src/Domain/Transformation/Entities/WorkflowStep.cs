namespace Belrorex.Core.Domain.Transformation.Entities;

/// <summary>
/// One step of a workflow scenario. Its parameters name the message (<c>messageType</c>,
/// <c>standard</c>), the entities it touches (<c>entities</c>, a list of names) and the step's
/// conditions on generation (<c>patientType</c>, <c>hl7Version</c>, <c>fields</c>: field path →
/// value).
/// </summary>
public sealed record WorkflowStep
{
    /// <summary>The step's place in the scenario, from 1.</summary>
    public required int Order { get; init; }

    public required string Name { get; init; }

    public string? Description { get; init; }

    public IReadOnlyDictionary<string, object> Parameters { get; init; } = new Dictionary<string, object>();
}
