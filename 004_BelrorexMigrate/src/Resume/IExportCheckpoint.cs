namespace Belrorex.Migrate.Resume;

/// <summary>The durable checkpoint of an export, kept in its output directory.</summary>
public interface IExportCheckpoint
{
    /// <summary>True when the output directory holds a checkpoint.</summary>
    bool Exists(string outputDirectory);

    /// <summary>Removes the checkpoint of the output directory, if any.</summary>
    void Delete(string outputDirectory);

    /// <summary>Reads the checkpoint; a missing, unreadable or unsupported file throws.</summary>
    Task<CheckpointState> LoadAsync(string outputDirectory, CancellationToken cancellationToken);

    /// <summary>Replaces the checkpoint with <paramref name="state"/>.</summary>
    Task SaveAsync(string outputDirectory, CheckpointState state, CancellationToken cancellationToken);

    /// <summary>Records that another batch of <paramref name="rowsAdded"/> rows of a view was exported.</summary>
    Task RecordBatchCompleteAsync(string outputDirectory, string sourceView, long rowsAdded, CancellationToken cancellationToken);

    /// <summary>Records that every row of a view was exported.</summary>
    Task MarkViewCompleteAsync(string outputDirectory, string sourceView, CancellationToken cancellationToken);
}
