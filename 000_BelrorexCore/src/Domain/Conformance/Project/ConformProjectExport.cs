namespace Belrorex.Core.Domain.Conformance.Project;

/// <summary>A portable, self-checking copy of a conformance project.</summary>
public sealed record ConformProjectExport
{
    /// <summary>The export format version.</summary>
    public required int FormatVersion { get; init; }

    /// <summary>When the export was made.</summary>
    public required DateTimeOffset ExportedAtUtc { get; init; }

    /// <summary>The project as stored.</summary>
    public required ConformProject Project { get; init; }

    /// <summary>How many runs are in each state.</summary>
    public required IReadOnlyDictionary<ConformRunState, int> RunStates { get; init; }

    /// <summary>The SHA-256 (hex) of the project's JSON as exported, so a reader can check it.</summary>
    public required string ProjectSha256 { get; init; }
}
