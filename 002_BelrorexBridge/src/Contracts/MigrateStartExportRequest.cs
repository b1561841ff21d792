namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Body of <c>POST /migrate/exports</c>: the options of one migration export, copied as they are
/// into the run command (the job service validates them).
/// </summary>
public sealed record MigrateStartExportRequest
{
    /// <summary>Connection string of the source database.</summary>
    public string Source { get; init; } = string.Empty;

    /// <summary>Directory the NDJSON files, manifest and reconciliation report are written to.</summary>
    public string OutputDirectory { get; init; } = string.Empty;

    /// <summary>FHIR resource families to export.</summary>
    public IReadOnlyList<string> Resources { get; init; } = [];

    /// <summary>Exports only rows changed since this instant; null exports everything.</summary>
    public DateTimeOffset? Since { get; init; }

    /// <summary>Rows written per batch (and per checkpoint).</summary>
    public int BatchSize { get; init; } = 1000;

    /// <summary>Whether the exported resources are de-identified.</summary>
    public bool Deidentify { get; init; }

    /// <summary>Salt of the de-identification pseudonyms.</summary>
    public string? DeidentificationSalt { get; init; }

    /// <summary>Date shift of the de-identification, as <c>+Nd</c> or <c>-Nd</c>.</summary>
    public string? DeidentificationDateShift { get; init; }

    /// <summary>Whether the run resumes from the checkpoint in the output directory.</summary>
    public bool Resume { get; init; }

    /// <summary>Whether the run reads and maps without writing resources.</summary>
    public bool DryRun { get; init; }

    /// <summary>Key of the source adapter (e.g. <c>centricity</c>); empty runs the only registered one.</summary>
    public string SourceAdapter { get; init; } = string.Empty;
}
