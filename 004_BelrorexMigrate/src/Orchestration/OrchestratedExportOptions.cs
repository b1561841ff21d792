namespace Belrorex.Migrate.Orchestration;

using Belrorex.Migrate.Deidentification;
using Belrorex.Migrate.Resume;

/// <summary>
/// Wraps bulk export with optional checkpoint resume and deidentification.
/// </summary>
/// <param name="Deidentify">De-identification settings.</param>
/// <param name="Resume">Controls checkpoint resume vs refusing when a checkpoint file already exists.</param>
/// <param name="ExportRunId">Unique id for this logical export run.</param>
public sealed record OrchestratedExportOptions(
    DeidentificationOptions? Deidentify = null,
    ResumePolicy Resume = ResumePolicy.RefuseIfCheckpointExists,
    string? ExportRunId = null);
