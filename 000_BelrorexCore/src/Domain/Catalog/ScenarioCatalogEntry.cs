using Belrorex.Core.Generation.Types;

namespace Belrorex.Core.Domain.Catalog;

/// <summary>
/// One template of the scenario catalog: a named kind of message (e.g. a paediatric admission)
/// that generation can produce.
/// </summary>
public sealed record ScenarioCatalogEntry
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public string? Description { get; init; }

    public required string Category { get; init; }

    /// <summary>The standard the scenario's messages are in, e.g. <c>hl7</c>.</summary>
    public string Standard { get; init; } = "hl7";

    /// <summary>The message type generated, e.g. <c>ADT^A01</c>.</summary>
    public required string MessageType { get; init; }

    /// <summary>The age band of the scenario's patients.</summary>
    public PatientType PatientType { get; init; } = PatientType.Adult;

    public IReadOnlyList<string> Tags { get; init; } = [];
}
