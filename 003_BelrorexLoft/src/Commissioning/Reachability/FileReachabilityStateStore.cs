/*
 * Stores each commissioning's reachability baseline, throttle state and last sweep record as one
 * JSON document in a local directory, falling back to three older per-record files when that
 * document does not exist yet. Every read goes through ReadSnapshot, which parses with a size cap
 * and then checks schema version, identity and per-record admission. Every write goes through
 * Update: it takes an exclusive lock file, rereads the current snapshot, applies a change,
 * revalidates, and publishes through a temporary file that replaces the target. CommitSweep also
 * passes the snapshot the caller evaluated, so a commit is refused if the stored state changed in
 * between.
 */
namespace Belrorex.Loft.Commissioning.Reachability;

using System.Text.Json;
using Belrorex.Core;
using Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// Durable local Loft reachability state under ~/.belrorex/loft/reachability.
///
/// Baseline, throttle and last-run records are one versioned document per commissioning.
/// The older separate per-record files are still readable. All writes are serialized by
/// commission and published by same-directory replacement.
/// </summary>
public sealed class FileReachabilityStateStore : IReachabilityStateStore
{
    /// <summary>
    /// Cap on the bytes of any one state file, applied on read and on write; 8 * 1024 * 1024 is 8
    /// MiB, the figure TooLarge reports.
    /// </summary>
    public const int MaximumStateBytes = 8 * 1024 * 1024;
    /// <summary>
    /// These three extensions name the older per-record files, which are only read now; every write
    /// goes to the StateExtension document.
    /// </summary>
    private const string BaselineExtension = ".reachability.json";
    private const string ThrottleExtension = ".reachability-throttle.json";
    private const string RunExtension = ".reachability-sweep.json";
    private const string StateExtension = ".reachability-state.json";
    private readonly string _root;
    private readonly ReachabilityAdmission _admission = new(null);

    public FileReachabilityStateStore(string? root = null)
    {
        // With no root given, state lives under the user profile, in .belrorex/loft/reachability.
        _root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".belrorex", "loft", "reachability");
    }

    public string Root => _root;

    /// <summary>Reads all stored reachability records for one commissioning.</summary>
    public Result<ReachabilityStateSnapshot> ReadSnapshot(string commissionId)
    {
        // The versioned document wins whenever it exists; a missing file gives a null value here,
        // and only then are the older files consulted.
        var versioned = Read(commissionId, StateExtension, MetadataDriftJson.Deserialize<ReachabilityStateSnapshot>, "snapshot");
        if (versioned.IsFailure) return Result<ReachabilityStateSnapshot>.Failure(versioned.Error);
        if (versioned.Value is not null) return ValidateSnapshot(versioned.Value, commissionId);

        // All three older files are read before any failure is checked, so the error returned is
        // the first one in baseline, throttle, run order. Each missing file leaves its record
        // null.
        var baseline = Read(commissionId, BaselineExtension, DependencyReachabilityBaseline.FromJson, "baseline");
        var throttle = Read(commissionId, ThrottleExtension, DriftThrottleState.FromJson, "throttle");
        var run = Read(commissionId, RunExtension, ReachabilityRunRecord.FromJson, "run record");
        if (baseline.IsFailure) return Result<ReachabilityStateSnapshot>.Failure(baseline.Error);
        if (throttle.IsFailure) return Result<ReachabilityStateSnapshot>.Failure(throttle.Error);
        if (run.IsFailure) return Result<ReachabilityStateSnapshot>.Failure(run.Error);
        return ValidateSnapshot(new ReachabilityStateSnapshot
        {
            CommissionId = commissionId, Baseline = baseline.Value,
            Throttle = throttle.Value, LastRun = run.Value,
        }, commissionId);
    }

    private Result<ReachabilityStateSnapshot> ValidateSnapshot(ReachabilityStateSnapshot value, string commissionId)
    {
        // Because && binds tighter than ||, each record is admitted only when present; null
        // records pass. A wrong schema version or a different CommissionId fails the whole
        // snapshot.
        return value.SchemaVersion != 1 || value.CommissionId != commissionId ||
               value.Baseline is not null && !_admission.Baseline(value.Baseline, commissionId) ||
               value.Throttle is not null && !_admission.Throttle(value.Throttle, commissionId) ||
               value.LastRun is not null && !_admission.Run(value.LastRun, commissionId)
            ? Result<ReachabilityStateSnapshot>.Failure(Error.Create(
                "LOFT_COMMISSION_STORE_UNREADABLE",
                "Reachability state has an unsupported schema or mismatched identity."))
            : Result<ReachabilityStateSnapshot>.Success(value);
    }

    /// <summary>Atomically commits the evaluated state, detected alerts and sweep record.</summary>
    public Result<ReachabilityRunRecord> CommitSweep(
        ReachabilityStateSnapshot expected, DependencyReachabilityBaseline baseline,
        DriftThrottleState throttle, ReachabilityRunRecord record)
    {
        // Rejects a sweep whose parts disagree before touching disk. Example: a baseline with
        // three observations, one NotObserved, needs DeclaredCount 3 and ObservedCount 2, the same
        // timestamp as the record's AttemptedAtUtc, and every alert must match an observation by
        // both DependencyId and Kind.
        if (baseline.CommissionId != expected.CommissionId ||
            throttle.CommissionId != expected.CommissionId ||
            record.CommissionId != expected.CommissionId ||
            record.Sweep?.CommissionId != expected.CommissionId ||
            record.Outcome != ReachabilityRunOutcome.Swept ||
            !_admission.Baseline(baseline, expected.CommissionId) ||
            baseline.SchemaVersion != DependencyReachabilityBaseline.CurrentSchemaVersion || !_admission.Run(record, expected.CommissionId) ||
            baseline.ObservedAtUtc != record.AttemptedAtUtc ||
            record.Sweep.DeclaredCount != baseline.Observations.Count ||
            record.Sweep.ObservedCount != baseline.Observations.Count(o => o.Reachability != DependencyReachability.NotObserved) ||
            record.Sweep.Alerts.Any(a => !baseline.Observations.Any(o =>
                o.DependencyId == a.Dependency.DependencyId && o.Kind == a.Dependency.Kind)))
        {
            return Result<ReachabilityRunRecord>.Failure(Error.Create(
                "LOFT_COMMISSION_STORE_WRITE_FAILED",
                "A sweep must bind its observations, suppression and run to the same commissioning."));
        }
        // Passing expected turns this into a compare-and-swap: Update refuses the write if the
        // stored snapshot no longer matches the one the sweep was evaluated against.
        var committed = Update(expected.CommissionId, state =>
            state with { Baseline = baseline, Throttle = throttle, LastRun = record }, expected);
        if (committed.IsFailure) return Result<ReachabilityRunRecord>.Failure(committed.Error);
        return Result<ReachabilityRunRecord>.Success(record);
    }

    public Result<DependencyReachabilityBaseline?> GetBaseline(string commissionId)
    {
        var snapshot = ReadSnapshot(commissionId);
        return snapshot.IsSuccess
            ? Result<DependencyReachabilityBaseline?>.Success(snapshot.Value.Baseline)
            : Result<DependencyReachabilityBaseline?>.Failure(snapshot.Error);
    }

    public Result<DependencyReachabilityBaseline> SaveBaseline(DependencyReachabilityBaseline baseline)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        var updated = Update(baseline.CommissionId, state => state with { Baseline = baseline });
        return updated.IsSuccess
            ? Result<DependencyReachabilityBaseline>.Success(baseline)
            : Result<DependencyReachabilityBaseline>.Failure(updated.Error);
    }

    public Result<DriftThrottleState> GetThrottleState(string commissionId)
    {
        var snapshot = ReadSnapshot(commissionId);
        if (snapshot.IsFailure) return Result<DriftThrottleState>.Failure(snapshot.Error);
        // With no stored throttle, an empty state bound to the commissioning is returned instead
        // of null.
        return Result<DriftThrottleState>.Success(snapshot.Value.Throttle ?? new DriftThrottleState { CommissionId = commissionId });
    }

    public Result<DriftThrottleState> SaveThrottleState(DriftThrottleState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Only the Throttle record is replaced; the baseline and last run already on disk are
        // carried over. There is no expected-state check here.
        var updated = Update(state.CommissionId, current => current with { Throttle = state });
        return updated.IsSuccess
            ? Result<DriftThrottleState>.Success(state)
            : Result<DriftThrottleState>.Failure(updated.Error);
    }

    public Result<ReachabilityRunRecord?> GetLastRun(string commissionId)
    {
        var snapshot = ReadSnapshot(commissionId);
        return snapshot.IsSuccess
            ? Result<ReachabilityRunRecord?>.Success(snapshot.Value.LastRun)
            : Result<ReachabilityRunRecord?>.Failure(snapshot.Error);
    }

    public Result<ReachabilityRunRecord> SaveLastRun(ReachabilityRunRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        var updated = Update(record.CommissionId, state => state with { LastRun = record });
        return updated.IsSuccess
            ? Result<ReachabilityRunRecord>.Success(record)
            : Result<ReachabilityRunRecord>.Failure(updated.Error);
    }

    /// <summary>
    /// Every mutation passes through here, so commissioning id checks, locking, conflict detection
    /// and validation apply to all writers.
    /// </summary>
    private Result<ReachabilityStateSnapshot> Update(
        string commissionId, Func<ReachabilityStateSnapshot, ReachabilityStateSnapshot> change,
        ReachabilityStateSnapshot? expected = null)
    {
        // Ids that fail IsSafe are refused before any path is built from them.
        if (!LoftCommissionIds.IsSafe(commissionId)) return Result<ReachabilityStateSnapshot>.Failure(UnsafeId(commissionId));
        try
        {
            Directory.CreateDirectory(_root);
            // The lock file is opened with FileShare.None and held until the method returns, which
            // serializes writers across processes. A second writer gets an IOException, reported
            // below as busy.
            using var gate = new FileStream(Path.Combine(_root, commissionId + ".reachability-state.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // The reread happens under the lock, so the change is applied to the latest committed
            // state rather than to whatever the caller last saw.
            var current = ReadSnapshot(commissionId);
            if (current.IsFailure) return current;
            // Equality is judged on the serialized JSON of both snapshots, so any field difference
            // counts as a conflict.
            if (expected is not null && MetadataDriftJson.Serialize(expected) != MetadataDriftJson.Serialize(current.Value))
                return Result<ReachabilityStateSnapshot>.Failure(Error.Create(
                    "LOFT_REACHABILITY_CONFLICT", "Reachability state changed after evaluation; the candidate sweep was not committed."));
            var next = change(current.Value);
            // The changed snapshot is validated before writing, so a record for another
            // commissioning or one that fails admission is never published.
            var valid = ValidateSnapshot(next, commissionId);
            if (valid.IsFailure) return valid;
            return Write(commissionId, StateExtension,
                MetadataDriftJson.Serialize(next), next);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result<ReachabilityStateSnapshot>.Failure(Error.Create(
                "LOFT_COMMISSION_STORE_WRITE_FAILED",
                "Reachability state is busy or unavailable; no commit was confirmed."));
        }
    }

    private Result<T?> Read<T>(string commissionId, string extension, Func<string, T> parse, string what)
        where T : class
    {
        if (!LoftCommissionIds.IsSafe(commissionId))
            return Result<T?>.Failure(UnsafeId(commissionId));
        var path = PathFor(commissionId, extension);
        try
        {
            using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Length is checked up front as a quick reject, but the loop below enforces the cap
            // again in case the file grows while it is being read.
            if (source.Length > MaximumStateBytes) return Result<T?>.Failure(TooLarge());
            using var raw = new MemoryStream();
            var buffer = new byte[8192];
            while (true)
            {
                // Each read asks for at most one byte more than the room left, so overshooting the
                // cap is detectable. Example: 100 bytes below the cap, 101 are requested; if all
                // 101 arrive the total is one over and TooLarge is returned.
                var read = source.Read(buffer, 0, Math.Min(buffer.Length, MaximumStateBytes - (int)raw.Length + 1));
                if (read == 0) break;
                if (raw.Length + read > MaximumStateBytes) return Result<T?>.Failure(TooLarge());
                raw.Write(buffer, 0, read);
            }
            raw.Position = 0;
            // Byte order marks are honoured when decoding; without one the reader's default
            // encoding applies.
            using var reader = new StreamReader(raw, detectEncodingFromByteOrderMarks: true);
            return Result<T?>.Success(parse(reader.ReadToEnd()));
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or directory means no record yet, not an error.
            return Result<T?>.Success(null);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Parse errors and I/O faults become an unreadable failure, so callers stop instead of
            // overwriting history they could not read.
            return Result<T?>.Failure(Error.Create(
                "LOFT_COMMISSION_STORE_UNREADABLE",
                $"The reachability {what} could not be read; stored history was not replaced."));
        }
    }

    private Result<T> Write<T>(string commissionId, string extension, string json, T value)
    {
        if (!LoftCommissionIds.IsSafe(commissionId)) return Result<T>.Failure(UnsafeId(commissionId));
        // The size is checked in UTF-8 bytes, the same unit the read cap uses, so nothing is
        // published that the store could not read back.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaximumStateBytes) return Result<T>.Failure(TooLarge());
        var finalPath = PathFor(commissionId, extension);
        // The GUID suffix gives each write its own temporary file beside the target, and CreateNew
        // fails rather than reuse an existing one.
        var temporary = finalPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(_root);
            using (var output = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(json);
                output.Write(bytes);
                // The bytes are forced to disk before the move, so the replaced file never points
                // at unflushed content.
                output.Flush(flushToDisk: true);
            }
            // Moving within the same directory replaces the target in one step; readers see either
            // the old document or the new one.
            File.Move(temporary, finalPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result<T>.Failure(Error.Create(
                "LOFT_COMMISSION_STORE_WRITE_FAILED",
                "Could not atomically publish reachability state; no commit was confirmed."));
        }
        return Result<T>.Success(value);
    }

    private string PathFor(string commissionId, string extension) =>
        Path.Combine(_root, commissionId + extension);

    /// <summary>
    /// MaximumStateBytes / 1024 / 1024 turns the byte cap into whole MiB for the message.
    /// </summary>
    private static Error TooLarge() => Error.Create(
        "LOFT_REACHABILITY_STATE_TOO_LARGE",
        $"The reachability state document exceeds its {MaximumStateBytes / 1024 / 1024} MiB limit; existing history was not replaced.");

    private static Error UnsafeId(string commissionId) => Error.Create(
        "LOFT_COMMISSION_SET_ID_UNSAFE",
        $"'{commissionId}' cannot be used as a local file stem.");
}
