/*
 * Tracks a resumable bulk export and stores durable receipts, so a later run can check what was
 * already written and continue from it. PrepareAsync hashes the request into a digest. On resume
 * it checks the stored checkpoint against that digest and the selected transformers, then sets up
 * per-view progress and reopens the outputs that are already recorded. For each source row,
 * ObserveAndSkip feeds a running SHA-256 and reports whether the row lies inside the committed
 * prefix. ProcessRowAsync and CompleteViewAsync then advance progress under a single-slot gate and
 * call SaveAsync, which checkpoints every writer and persists a new CheckpointState. PrepareAsync
 * must run first, because the row methods look up the per-view entries it creates.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Belrorex.Core.Domain.DeIdentification;
using Belrorex.Migrate.Bulk;
using Belrorex.Migrate.Bulk.Sources;
using Belrorex.Migrate.Bulk.Writers;
using Belrorex.Migrate.Mapping;
using Belrorex.Migrate.Reconciliation;

namespace Belrorex.Migrate.Resume;

public sealed class ExportRecoverySession : IAsyncDisposable
{
    private readonly IExportCheckpoint _checkpoint;
    private readonly ExportRequest _request;
    private readonly ReconciliationReporter _reporter;
    private readonly bool _resuming;
    private CheckpointState _state;
    private readonly Dictionary<string, ViewCheckpoint> _progress;
    private readonly Dictionary<string, string> _sourceDigests;
    /// <summary>
    /// Counts rows processed since the last save. SaveAsync resets it, and ProcessRowAsync saves
    /// once it reaches BatchSize.
    /// </summary>
    private long _pendingRows;
    private readonly SemaphoreSlim _rowGate = new(1, 1);
    /// <summary>
    /// Set by any exception inside the gated methods. After that, further row or completion calls
    /// throw instead of writing on top of a half-finished step.
    /// </summary>
    private bool _faulted;
    private readonly DeIdentificationContext? _deidentification;
    private readonly DeidentificationRecoveryProtector? _protector;
    /// <summary>
    /// Starts as the key id stored in the loaded checkpoint. Each protect call in SaveAsync
    /// replaces it, and DeleteRecoveryKey clears it.
    /// </summary>
    private string? _keyId;
    private readonly DurableOutputStreamFactory? _outputStreams;
    private HighWaterMarkTracker? _deltaTracker;
    private IReadOnlyDictionary<string, DeltaWindow>? _deltaPlan;
    private readonly Dictionary<string, BatchedNdjsonWriter> _writers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SourceProgress> _sources = new(StringComparer.Ordinal);
    /// <summary>
    /// Saved and SavedDigest hold the committed prefix from the checkpoint. Hash and Seen cover
    /// every row observed in this run, skipped ones included.
    /// </summary>
    private sealed class SourceProgress
    {
        public SourceProgress(ViewCheckpoint saved, string savedDigest)
        {
            Saved = saved;
            SavedDigest = savedDigest;
            Hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        }

        public ViewCheckpoint Saved { get; }
        public string SavedDigest { get; }
        public IncrementalHash Hash { get; }
        public long Seen;
        /// <summary>
        /// GetCurrentHash leaves the running hash intact, so the digest can be read mid-stream and
        /// appending can continue afterwards.
        /// </summary>
        public string Digest => Convert.ToHexString(Hash.GetCurrentHash());
    }

    public ExportRecoverySession(
        IExportCheckpoint checkpoint,
        ExportRequest request,
        CheckpointState state,
        ReconciliationReporter reporter,
        bool resuming,
        DeIdentificationContext? deidentification = null,
        DeidentificationRecoveryProtector? protector = null,
        DurableOutputStreamFactory? outputStreams = null)
    {
        _checkpoint = checkpoint; _request = request; _state = state;
        _reporter = reporter; _resuming = resuming; _outputStreams = outputStreams;
        _deidentification = deidentification; _protector = protector;
        // SaveAsync dereferences the protector whenever de-identification is set, so the pairing
        // is enforced up front.
        if (deidentification is not null && protector is null) throw new ArgumentNullException(nameof(protector));
        _keyId = state.Recovery?.Deidentification?.KeyId;
        _progress = new(state.PerView, StringComparer.Ordinal);
        _sourceDigests = new(state.Recovery?.SourceDigests ?? new Dictionary<string, string>(), StringComparer.Ordinal);
    }

    public DateTimeOffset StartedAt => _state.StartedAt;
    public ReconciliationSnapshot Snapshot => _reporter.Snapshot();

    public async Task PrepareAsync(
        IEnumerable<IExportableTransformer> selected,
        CancellationToken cancellationToken,
        HighWaterMarkTracker deltaTracker,
        IReadOnlyDictionary<string, DeltaWindow> deltaPlan)
    {
        if (_resuming) new RecoveryCheckpointValidator().Validate(_state, _request.DryRun);
        var transformers = selected.ToArray();
        _deltaTracker = deltaTracker; _deltaPlan = deltaPlan;
        // Maps each source view to the sorted, distinct resource families of all transformers
        // reading it. For example, transformers on view V asking for [Patient, Observation] and
        // [Observation] give V → [Observation, Patient].
        var map = transformers.GroupBy(t => t.SourceView, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.SelectMany(t => t.RequestedResourceFamilies).Distinct(StringComparer.Ordinal)
                .OrderBy(t => t, StringComparer.Ordinal).ToArray(), StringComparer.Ordinal);
        // Everything a resume must match goes into this digest. The salt enters only as its
        // SHA-256, and the engine's module version id means a rebuilt exporter yields a different
        // digest.
        var request = new
        {
            runId = _state.ExportRunId,
            dsn = _request.ConnectionString,
            since = _request.Since,
            dryRun = _request.DryRun,
            output = Path.GetFullPath(_request.OutputDirectory),
            resources = _request.Resources.OrderBy(x => x, StringComparer.Ordinal),
            transformers = transformers.Select(t => new
            {
                t.AdapterKey, t.SourceView, t.Watermark,
                families = t.RequestedResourceFamilies.OrderBy(x => x, StringComparer.Ordinal)
            }),
            engine = typeof(BulkExporter).Module.ModuleVersionId,
            deidentification = _deidentification is null ? null : new
            {
                saltHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(_deidentification.Salt))),
                shiftTicks = _deidentification.DateShift.Ticks
            }
        };
        var requestJson = JsonSerializer.SerializeToUtf8Bytes(request);
        var digest = Convert.ToHexString(SHA256.HashData(requestJson));
        // The serialized bytes include the connection string, so they are wiped once hashed.
        CryptographicOperations.ZeroMemory(requestJson);
        if (_resuming)
        {
            if (_state.SchemaVersion != "2.0" || _state.Recovery is null)
                throw new InvalidDataException("Legacy checkpoint has no durable output/source receipts; preserve it for explicit recovery.");
            if (!string.Equals(_state.Recovery.RequestDigest, digest, StringComparison.Ordinal))
                throw new InvalidDataException("Resume request or engine differs from the checkpoint.");
            // Every view stored in progress or source digests must still be selected, and the
            // stored view-to-type mapping must equal the freshly built map exactly.
            if (_progress.Keys.Any(view => !map.ContainsKey(view)) || _sourceDigests.Keys.Any(view => !map.ContainsKey(view)))
                throw new InvalidDataException("Checkpoint contains an unselected source view.");
            if (!_state.ViewToFhirTypes.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(map.Keys)
                || map.Any(pair => !_state.ViewToFhirTypes[pair.Key].OrderBy(type => type, StringComparer.Ordinal).SequenceEqual(pair.Value)))
                throw new InvalidDataException("Checkpoint resource mapping differs from the selected transformers.");
            // Each committed row of a view is read once per transformer on that view. A view with
            // 10 rows completed and 3 transformers contributes 30, and the sum over all views must
            // equal the total RowsRead in reconciliation. Decimal keeps the products from
            // overflowing.
            var rowsFromSources = transformers.GroupBy(t => t.SourceView, StringComparer.Ordinal)
                .Sum(group => (decimal)(_progress.GetValueOrDefault(group.Key)?.RowsCompleted ?? 0) * group.Count());
            if (_state.Recovery.Reconciliation.PerResource.Values.Sum(counts => (decimal)counts.RowsRead) != rowsFromSources)
                throw new InvalidDataException("Reconciliation input totals disagree with committed source progress.");
            if (_request.Since is { } since)
            {
                var delta = _state.Recovery.Delta ?? throw new InvalidDataException("Delta resume lacks a committed cursor-state receipt.");
                deltaTracker.Restore(delta, since, deltaPlan,
                    _progress.ToDictionary(pair => pair.Key, pair => pair.Value.RowsCompleted, StringComparer.Ordinal));
                foreach (var group in transformers.GroupBy(t => t.SourceView, StringComparer.Ordinal))
                {
                    var viewCursor = delta.PerView[group.Key];
                    var failures = _state.Recovery.Reconciliation.Failures.LongCount(f => f.ViewName == group.Key);
                    // The failure count for a view must be at least ReadableFailedRows and at most
                    // (ReadableFailedRows + UnreadableWatermarkValues) × transformer count. With 2
                    // readable, 1 unreadable and 3 transformers, 2 to 9 failures pass.
                    if (failures < viewCursor.ReadableFailedRows ||
                        failures > ((decimal)viewCursor.ReadableFailedRows + viewCursor.UnreadableWatermarkValues) * group.Count())
                        throw new InvalidDataException("Delta failure cursor state disagrees with reconciliation evidence.");
                }
            }
            else if (_state.Recovery.Delta is not null) throw new InvalidDataException("Full-export checkpoint must not carry delta cursor state.");
        }
        // Moves the state to the current schema and the new map. An existing Recovery is kept;
        // otherwise a fresh one starts with this digest, no outputs, no source digests and the
        // current reconciliation snapshot.
        _state = _state with
        {
            SchemaVersion = CheckpointState.CurrentSchemaVersion, ViewToFhirTypes = map,
            Recovery = _state.Recovery ?? new(digest, new Dictionary<string, OutputCheckpoint>(), new Dictionary<string, string>(), _reporter.Snapshot())
        };
        foreach (var view in map.Keys)
        {
            var saved = _progress.GetValueOrDefault(view) ?? new ViewCheckpoint(0, 0, false);
            // Any nonzero committed prefix needs a source digest. Without one, ObserveAndSkip
            // could not verify that the rows being skipped are the same rows.
            if (saved.RowsCompleted < 0 || (saved.RowsCompleted > 0 && !_sourceDigests.ContainsKey(view)))
                throw new InvalidDataException("Checkpoint lacks a valid source prefix receipt.");
            _sources.Add(view, new(saved, _sourceDigests.GetValueOrDefault(view)));
        }
        // Each recorded output file is checked against its receipt before it is reopened for
        // appending.
        foreach (var output in _state.Recovery.Outputs)
            BatchedNdjsonWriter.ValidatePrefix(ResourceFileNamer.PathFor(_request.OutputDirectory, output.Key), output.Value);
        // Writers for every recorded output are opened now, so each save checkpoints them even if
        // no new rows reach that type.
        foreach (var type in _state.Recovery.Outputs.Keys) GetOrOpenWriter(type);
        // A fresh run persists its initial checkpoint at once. A resume already has one on disk.
        if (!_resuming) await SaveAsync(cancellationToken).ConfigureAwait(false);
    }

    public INdjsonWriter GetOrOpenWriter(string type)
    {
        // The round-trip comparison rejects strings that Enum.TryParse accepts but that are not
        // the exact member name, such as numeric strings.
        if (!Enum.TryParse<Hl7.Fhir.Model.ResourceType>(type, out var parsed) || parsed.ToString() != type)
            throw new InvalidDataException("Checkpoint contains an unsupported output type.");
        if (!_writers.TryGetValue(type, out var writer))
        {
            var state = _state.Recovery?.Outputs.GetValueOrDefault(type);
            writer = BatchedNdjsonWriter.OpenDurable(ResourceFileNamer.PathFor(_request.OutputDirectory, type), _request.BatchSize, state, _outputStreams);
            _writers.Add(type, writer);
        }
        return writer;
    }

    /// <summary>
    /// Returns true while the row falls inside the committed prefix. With RowsCompleted = 100, rows
    /// 1–100 are skipped and the digest is compared at row 100. Row 101 returns false, unless the
    /// view was marked complete, in which case it throws.
    /// </summary>
    public bool ObserveAndSkip(string view, ResourceRow row)
    {
        var source = _sources[view];
        // Columns are sorted by key and carry their runtime type name, so the same value in a
        // different type hashes differently. DBNull is written as null.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            row.SourceView,
            Columns = row.Columns.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => new { p.Key, Type = p.Value?.GetType().FullName, Value = p.Value is DBNull ? null : p.Value })
        });
        // A newline follows each row, keeping row boundaries distinct within the running hash.
        source.Hash.AppendData(bytes); source.Hash.AppendData(new[] { (byte)'\n' });
        CryptographicOperations.ZeroMemory(bytes);
        source.Seen++;
        if (source.Seen <= source.Saved.RowsCompleted)
        {
            if (source.Seen == source.Saved.RowsCompleted && source.Digest != source.SavedDigest)
                throw new InvalidDataException("Source prefix changed or reordered since the checkpoint.");
            return true;
        }
        if (source.Saved.Complete) throw new InvalidDataException("A previously completed source view now has additional rows.");
        return false;
    }

    /// <summary>Serializes row transform/write and any resulting checkpoint; the source
    /// hash and output file must advance together, so no write may overlap a flush.</summary>
    public async Task ProcessRowAsync(string view, Func<Task> process, CancellationToken cancellationToken)
    {
        await _rowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_faulted) throw new IOException("Export checkpoint session has failed.");
            await process().ConfigureAwait(false);
            // Position counts every row observed, skipped ones included, so the stored
            // RowsCompleted is an absolute source offset.
            var source = _sources[view]; var position = source.Seen;
            // The batch index is position / BatchSize, so 250 rows with a batch of 100 gives 2.
            // The checked cast throws OverflowException beyond int range.
            _progress[view] = new(checked((int)(position / _request.BatchSize)), position, false);
            _sourceDigests[view] = source.Digest;
            // Only processed rows count toward the next save; skipped prefix rows never trigger
            // one.
            if (++_pendingRows >= _request.BatchSize) await SaveAsync(cancellationToken).ConfigureAwait(false);
        }
        catch { _faulted = true; throw; }
        finally { _rowGate.Release(); }
    }

    public async Task CompleteViewAsync(string view, CancellationToken cancellationToken)
    {
        await _rowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_faulted) throw new IOException("Export checkpoint session has failed.");
            var source = _sources[view];
            // A source that ends before its committed prefix cannot have reproduced the stored
            // digest, so completion is refused.
            if (source.Seen < source.Saved.RowsCompleted) throw new InvalidDataException("Source ended before its committed prefix.");
            _progress[view] = new(checked((int)(source.Seen / _request.BatchSize)), source.Seen, true);
            _sourceDigests[view] = source.Digest;
            // Completion always saves, making the Complete flag durable straight away.
            await SaveAsync(cancellationToken).ConfigureAwait(false);
        }
        catch { _faulted = true; throw; }
        finally { _rowGate.Release(); }
    }

    /// <summary>
    /// Writers are checkpointed first, so the stored output receipts match what is on disk. The
    /// de-identification receipt is cleared, then rebuilt and bound to the new state, so a stale
    /// receipt is never carried forward. _state and _pendingRows change only after the checkpoint
    /// save succeeds.
    /// </summary>
    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        var outputs = new Dictionary<string, OutputCheckpoint>(StringComparer.Ordinal);
        foreach (var (type, writer) in _writers)
            outputs[type] = await writer.CheckpointAsync(cancellationToken).ConfigureAwait(false);
        var next = _state with
        {
            PerView = new Dictionary<string, ViewCheckpoint>(_progress, StringComparer.Ordinal),
            Recovery = _state.Recovery! with
            {
                Outputs = outputs, SourceDigests = new Dictionary<string, string>(_sourceDigests, StringComparer.Ordinal),
                Reconciliation = _reporter.Snapshot(), Deidentification = null,
                Delta = _request.Since is { } since ? _deltaTracker!.Snapshot(since, _deltaPlan!) : null
            },
            LastUpdatedAt = DateTimeOffset.UtcNow
        };
        if (_deidentification is not null)
        {
            // The protected context is bound to ContextBinding(next), tying it to this exact set
            // of receipts. The returned key id is kept for the next save.
            var durable = _protector!.Protect(_deidentification, ContextBinding(next), _keyId);
            _keyId = durable.KeyId;
            next = next with { Recovery = next.Recovery! with { Deidentification = durable } };
        }
        await _checkpoint.SaveAsync(_request.OutputDirectory, next, cancellationToken).ConfigureAwait(false);
        _state = next; _pendingRows = 0;
    }

    public async ValueTask DisposeAsync()
    {
        // Errors from each writer's dispose are caught, so every writer and every source hash
        // still gets disposed.
        foreach (var writer in _writers.Values) { try { await writer.DisposeAsync().ConfigureAwait(false); } catch { } }
        foreach (var source in _sources.Values) source.Hash.Dispose();
        _rowGate.Dispose();
    }

    /// <summary>
    /// Passes the current key id to the protector's DeleteKey, then clears it; with no key id,
    /// nothing is passed.
    /// </summary>
    public void DeleteRecoveryKey() { if (_keyId is not null) _protector!.DeleteKey(_keyId); _keyId = null; }

    /// <summary>
    /// Hashes the schema, run id, request digest, per-view progress, outputs, source digests,
    /// reconciliation and delta state, with keyed collections sorted by key. Failures keep their
    /// list order. LastUpdatedAt and ViewToFhirTypes are left out, so they do not change the
    /// binding.
    /// </summary>
    public static string ContextBinding(CheckpointState state)
    {
        var recovery = state.Recovery ?? throw new InvalidDataException("Missing recovery receipts.");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            state.SchemaVersion, state.ExportRunId, requestDigest = recovery.RequestDigest,
            perView = state.PerView.OrderBy(pair => pair.Key, StringComparer.Ordinal),
            outputs = recovery.Outputs.OrderBy(pair => pair.Key, StringComparer.Ordinal),
            sources = recovery.SourceDigests.OrderBy(pair => pair.Key, StringComparer.Ordinal),
            reconciliation = recovery.Reconciliation.PerResource.OrderBy(pair => pair.Key, StringComparer.Ordinal),
            failures = recovery.Reconciliation.Failures,
            delta = recovery.Delta is null ? null : new
            {
                recovery.Delta.Version, recovery.Delta.Since,
                perView = recovery.Delta.PerView.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            }
        });
        try { return Convert.ToHexString(SHA256.HashData(bytes)); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
