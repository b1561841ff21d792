using System.Text.Json;
using Belrorex.Migrate.Bulk;

namespace Belrorex.Migrate.Resume;

/// <summary>
/// File-backed <see cref="IExportCheckpoint"/>: one <see cref="FileName"/> per output directory,
/// replaced atomically on every save so a crash leaves either the previous or the new state.
/// </summary>
public sealed class CheckpointStore : IExportCheckpoint
{
    /// <summary>Name of the checkpoint file inside the output directory.</summary>
    public const string FileName = ".checkpoint.json";

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>Serialises read-modify-write updates coming from concurrent batch observers.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Full path of the checkpoint file of an output directory.</summary>
    public static string PathFor(string outputDirectory) =>
        Path.Combine(Path.GetFullPath(outputDirectory), FileName);

    /// <inheritdoc />
    public bool Exists(string outputDirectory) => File.Exists(PathFor(outputDirectory));

    /// <inheritdoc />
    public void Delete(string outputDirectory)
    {
        var path = PathFor(outputDirectory);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <inheritdoc />
    public async Task<CheckpointState> LoadAsync(string outputDirectory, CancellationToken cancellationToken)
    {
        var path = PathFor(outputDirectory);
        if (!File.Exists(path))
        {
            throw new InvalidDataException($"No checkpoint exists at '{path}'.");
        }

        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        CheckpointState? state;
        try
        {
            state = await JsonSerializer.DeserializeAsync<CheckpointState>(stream, Options, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The checkpoint file is not valid checkpoint JSON.", exception);
        }

        if (state is null || !CheckpointState.SupportedSchemaVersions.Contains(state.SchemaVersion))
        {
            throw new InvalidDataException($"Unsupported checkpoint schema version '{state?.SchemaVersion}'.");
        }

        return state;
    }

    /// <inheritdoc />
    public async Task SaveAsync(string outputDirectory, CheckpointState state, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(state);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await WriteAtomicallyAsync(outputDirectory, state, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public Task RecordBatchCompleteAsync(string outputDirectory, string sourceView, long rowsAdded, CancellationToken cancellationToken) =>
        UpdateViewAsync(outputDirectory, sourceView, cancellationToken, current => current with
        {
            LastCompletedBatch = current.LastCompletedBatch + 1,
            RowsCompleted = current.RowsCompleted + rowsAdded,
        });

    /// <inheritdoc />
    public Task MarkViewCompleteAsync(string outputDirectory, string sourceView, CancellationToken cancellationToken) =>
        UpdateViewAsync(outputDirectory, sourceView, cancellationToken, current => current with { Complete = true });

    /// <summary>
    /// Writes the state to a temporary file in the same directory, forces it to disk and renames it
    /// over the checkpoint.
    /// </summary>
    public static async Task WriteAtomicallyAsync(string outputDirectory, CheckpointState state, CancellationToken cancellationToken)
    {
        var path = PathFor(outputDirectory);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await AtomicJsonFile.WriteAsync(path, state, cancellationToken).ConfigureAwait(false);
    }

    private async Task UpdateViewAsync(
        string outputDirectory,
        string sourceView,
        CancellationToken cancellationToken,
        Func<ViewCheckpoint, ViewCheckpoint> update)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceView);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await LoadAsync(outputDirectory, cancellationToken).ConfigureAwait(false);
            var perView = new Dictionary<string, ViewCheckpoint>(state.PerView, StringComparer.Ordinal)
            {
                [sourceView] = update(state.PerView.GetValueOrDefault(sourceView) ?? new ViewCheckpoint(0, 0, false)),
            };
            await WriteAtomicallyAsync(
                outputDirectory,
                state with { PerView = perView, LastUpdatedAt = DateTimeOffset.UtcNow },
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
