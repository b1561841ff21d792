namespace Belrorex.Migrate.Resume;

/// <summary>
/// Checks that a checkpoint about to be resumed is internally consistent: its progress, its
/// recorded outputs and its reconciliation counts describe the same committed work.
/// </summary>
public sealed class RecoveryCheckpointValidator
{
    /// <summary>
    /// Throws <see cref="InvalidDataException"/> when the checkpoint cannot be resumed. A dry run
    /// writes no file, so its checkpoint must record no output; any other run must have one output
    /// per emitted resource type, holding exactly the emitted count.
    /// </summary>
    public void Validate(CheckpointState state, bool dryRun)
    {
        ArgumentNullException.ThrowIfNull(state);

        if (string.IsNullOrWhiteSpace(state.ExportRunId))
            throw new InvalidDataException("Checkpoint has no export run ID.");
        if (!CheckpointState.SupportedSchemaVersions.Contains(state.SchemaVersion))
            throw new InvalidDataException($"Unsupported checkpoint schema version '{state.SchemaVersion}'.");
        var recovery = state.Recovery
            ?? throw new InvalidDataException("Checkpoint has no durable recovery receipts.");

        foreach (var (view, progress) in state.PerView)
        {
            if (progress is null || progress.LastCompletedBatch < 0 || progress.RowsCompleted < 0)
                throw new InvalidDataException($"Checkpoint progress for view '{view}' is negative or missing.");
            if (!state.ViewToFhirTypes.ContainsKey(view))
                throw new InvalidDataException($"Checkpoint progress names view '{view}', which has no resource mapping.");
        }

        if (recovery.SourceDigests.Keys.Any(view => !state.PerView.ContainsKey(view)))
            throw new InvalidDataException("Checkpoint holds a source receipt for a view without progress.");

        var perResource = recovery.Reconciliation?.PerResource
            ?? throw new InvalidDataException("Checkpoint has no reconciliation counts.");
        foreach (var (type, counts) in perResource)
        {
            if (counts.RowsRead < 0 || counts.ResourcesEmitted < 0 || counts.Failures < 0 ||
                counts.ResourcesEmitted + counts.Failures > counts.RowsRead)
                throw new InvalidDataException($"Checkpoint reconciliation counts for '{type}' are inconsistent.");
        }

        if (dryRun)
        {
            if (recovery.Outputs.Count > 0)
                throw new InvalidDataException("A dry-run checkpoint must not record output files.");
            return;
        }

        foreach (var (type, output) in recovery.Outputs)
        {
            var emitted = perResource.GetValueOrDefault(type)?.ResourcesEmitted ?? 0;
            if (output is null || output.ResourcesWritten != emitted)
                throw new InvalidDataException($"Checkpoint output for '{type}' disagrees with its emitted count.");
        }

        if (perResource.Any(pair => pair.Value.ResourcesEmitted > 0 && !recovery.Outputs.ContainsKey(pair.Key)))
            throw new InvalidDataException("Checkpoint counts emitted resources that have no recorded output.");
    }
}
