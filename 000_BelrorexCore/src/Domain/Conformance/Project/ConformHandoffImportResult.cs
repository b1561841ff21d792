namespace Belrorex.Core.Domain.Conformance.Project;

/// <summary>What importing a handoff into a project did.</summary>
public sealed record ConformHandoffImportResult
{
    /// <summary>The project with the imported endpoints.</summary>
    public required ConformProject Project { get; init; }

    /// <summary>Ids of the endpoints added.</summary>
    public required IReadOnlyList<string> AddedEndpointIds { get; init; }

    /// <summary>Base URLs skipped because the project already tests them.</summary>
    public required IReadOnlyList<string> SkippedBaseUrls { get; init; }

    /// <summary>How many source runs the handoff carried (not imported).</summary>
    public required int RunsNotImported { get; init; }

    /// <summary>The source's omissions, kept.</summary>
    public required IReadOnlyList<ConformHandoffOmission> SourceOmissions { get; init; }
}
