/*
 * Keeps drift state for each commissioning as files under one root directory. A baseline
 * observation, a throttle state and a last-run record each get their own file, named by commission
 * id plus a suffix; a run lease is an exclusively held lock file. Each operation that takes a
 * commission id checks it with LoftCommissionIds.IsSafe, and expected file errors come back as
 * Result failures. Reads turn a missing file into an empty value, and all saves go through one
 * temp-file-then-move writer. Callers keep the lease stream while working and dispose it to
 * release the lock.
 */
using Belrorex.Core;

namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// A per-user, file-backed drift state store — <c>~/.belrorex/loft/drift/</c>, one JSON
/// file per surface. State is runtime-local and mutable; a run lease is an exclusively opened lock file
/// and writes go through a temp file + move.
/// A corrupt file is reported via a <c>Result.Failure</c>, keeping the store's "never throw" rule.
/// </summary>
public sealed class FileMetadataDriftStateStore : IMetadataDriftStateStore, IMetadataDriftRunLeaseStore
{
    /// <summary>
    /// Suffixes keep the record kinds for one id apart; "alpha" yields alpha.baseline.json,
    /// alpha.throttle.json and alpha.sweep.json.
    /// </summary>
    private const string BaselineExtension = ".baseline.json";
    private const string ThrottleExtension = ".throttle.json";
    private const string RunExtension = ".sweep.json";
    /// <summary>
    /// Every path is built under this directory; nothing else changes it after construction.
    /// </summary>
    private readonly string _root;

    /// <summary>
    /// A null root selects the per-user default; a supplied root is used as given, which lets
    /// callers point the store at another directory.
    /// </summary>
    public FileMetadataDriftStateStore(string? root = null)
        => _root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".belrorex", "loft", "drift");

    public string Root => _root;

    /// <summary>
    /// Success hands back the open lock stream itself; holding it is the lease, and disposing it
    /// frees the lease for the next caller.
    /// </summary>
    public Result<IDisposable> AcquireRunLease(string commissionId)
    {
        if (!LoftCommissionIds.IsSafe(commissionId))
        {
            return Result<IDisposable>.Failure(UnsafeId(commissionId));
        }
        try
        {
            // The lock file lives under the root, so the directory has to exist before it can be
            // opened.
            Directory.CreateDirectory(_root);
            // FileShare.None makes any other open of the same lock file fail with an IOException
            // while this stream stays open, which becomes the busy failure below. OpenOrCreate
            // reuses a lock file left from an earlier run.
            return Result<IDisposable>.Success(new FileStream(PathFor(commissionId, ".run.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return Result<IDisposable>.Failure(Error.Create(
                "LOFT_DRIFT_RUN_UNAVAILABLE",
                "The commissioning run lease is busy or unavailable; no endpoint check was started."));
        }
    }

    /// <summary>
    /// Success with null means no baseline has been saved, which callers can tell apart from a
    /// failed read.
    /// </summary>
    public Result<EndpointMetadataObservation?> GetBaseline(string commissionId)
    {
        if (!LoftCommissionIds.IsSafe(commissionId))
        {
            return Result<EndpointMetadataObservation?>.Failure(UnsafeId(commissionId));
        }
        var path = PathFor(commissionId, BaselineExtension);
        // The file can vanish between this check and the read; that surfaces as an IOException and
        // is reported as unreadable.
        if (!File.Exists(path))
        {
            return Result<EndpointMetadataObservation?>.Success(null);
        }
        try
        {
            return Result<EndpointMetadataObservation?>.Success(EndpointMetadataObservation.FromJson(File.ReadAllText(path)));
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            return Result<EndpointMetadataObservation?>.Failure(Error.Create(
                    "LOFT_COMMISSION_STORE_UNREADABLE",
                    $"The drift baseline at '{path}' could not be read: {ex.Message}"));
        }
    }

    /// <summary>
    /// On success the same observation instance is returned, so callers can chain on it.
    /// </summary>
    public Result<EndpointMetadataObservation> SaveBaseline(EndpointMetadataObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        if (!LoftCommissionIds.IsSafe(observation.CommissionId))
        {
            return Result<EndpointMetadataObservation>.Failure(UnsafeId(observation.CommissionId));
        }
        return Write(observation.CommissionId, BaselineExtension, observation.ToJson(), observation);
    }

    public Result<DriftThrottleState> GetThrottleState(string commissionId)
    {
        if (!LoftCommissionIds.IsSafe(commissionId))
        {
            return Result<DriftThrottleState>.Failure(UnsafeId(commissionId));
        }
        var path = PathFor(commissionId, ThrottleExtension);
        if (!File.Exists(path))
        {
            // Unlike the baseline, a missing throttle file yields a fresh state with only
            // CommissionId set rather than null.
            return Result<DriftThrottleState>.Success(new DriftThrottleState { CommissionId = commissionId });
        }
        try
        {
            return Result<DriftThrottleState>.Success(DriftThrottleState.FromJson(File.ReadAllText(path)));
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            return Result<DriftThrottleState>.Failure(Error.Create(
                    "LOFT_COMMISSION_STORE_UNREADABLE",
                    $"The drift throttle state at '{path}' could not be read: {ex.Message}"));
        }
    }

    public Result<DriftThrottleState> SaveThrottleState(DriftThrottleState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (!LoftCommissionIds.IsSafe(state.CommissionId))
        {
            return Result<DriftThrottleState>.Failure(UnsafeId(state.CommissionId));
        }
        return Write(state.CommissionId, ThrottleExtension, state.ToJson(), state);
    }

    /// <summary>
    /// Success(false) means there was nothing to delete and Success(true) means a file was removed,
    /// so clearing twice is harmless.
    /// </summary>
    public Result<bool> ClearBaseline(string commissionId)
    {
        if (!LoftCommissionIds.IsSafe(commissionId))
        {
            return Result<bool>.Failure(UnsafeId(commissionId));
        }
        var path = PathFor(commissionId, BaselineExtension);
        if (!File.Exists(path))
        {
            return Result<bool>.Success(false);
        }
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result<bool>.Failure(Error.Create(
                    "LOFT_COMMISSION_STORE_WRITE_FAILED",
                    $"Could not clear the drift baseline at '{path}': {ex.Message}"));
        }
        return Result<bool>.Success(true);
    }

    public Result<MetadataDriftRunRecord?> GetLastRun(string commissionId)
    {
        if (!LoftCommissionIds.IsSafe(commissionId))
        {
            return Result<MetadataDriftRunRecord?>.Failure(UnsafeId(commissionId));
        }
        var path = PathFor(commissionId, RunExtension);
        if (!File.Exists(path))
        {
            return Result<MetadataDriftRunRecord?>.Success(null);
        }
        try
        {
            var record = MetadataDriftRunRecord.FromJson(File.ReadAllText(path));
            // Stored records are checked with the same pending-queue rule used on save. A file
            // that parses but breaks the rule is reported as an invalid projection, not as
            // unreadable.
            return HasValidPending(record)
                ? Result<MetadataDriftRunRecord?>.Success(record)
                : Result<MetadataDriftRunRecord?>.Failure(Error.Create(
                    "LOFT_CHANGE_PROJECTION_INVALID",
                    "The pending projection queue is malformed or contains unsanitized observations."));
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            return Result<MetadataDriftRunRecord?>.Failure(Error.Create(
                    "LOFT_COMMISSION_STORE_UNREADABLE",
                    $"The drift run record at '{path}' could not be read: {ex.Message}"));
        }
    }

    public Result<MetadataDriftRunRecord> SaveLastRun(MetadataDriftRunRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // The pending check runs before the id check, so a record failing both reports the
        // projection error.
        if (!HasValidPending(record))
        {
            return Result<MetadataDriftRunRecord>.Failure(Error.Create(
                "LOFT_CHANGE_PROJECTION_INVALID",
                "Pending projections must be sanitized sweeps for the recorded commissioning."));
        }
        if (!LoftCommissionIds.IsSafe(record.CommissionId))
        {
            return Result<MetadataDriftRunRecord>.Failure(UnsafeId(record.CommissionId));
        }
        return Write(record.CommissionId, RunExtension, record.ToJson(), record);
    }

    /// <summary>
    /// Shared by every save: the JSON goes to a temp file first and then replaces the target, so a
    /// write that fails midway leaves the previous target file as it was.
    /// </summary>
    private Result<T> Write<T>(string commissionId, string extension, string json, T value)
    {
        var path = PathFor(commissionId, extension);
        // The temp file sits beside the target in the same directory, and overwrite: true replaces
        // any existing file in one move.
        var tempPath = path + ".tmp";
        try
        {
            Directory.CreateDirectory(_root);
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Removes a leftover temp file so a failed save does not leave partial JSON behind.
            TryDelete(tempPath);
            return Result<T>.Failure(Error.Create(
                "LOFT_COMMISSION_STORE_WRITE_FAILED",
                $"Could not write drift state to '{path}': {ex.Message}"));
        }
        return Result<T>.Success(value);
    }

    /// <summary>
    /// Combines the id directly into a file name, so callers must have passed the id through
    /// LoftCommissionIds.IsSafe first.
    /// </summary>
    private string PathFor(string commissionId, string extension) => Path.Combine(_root, commissionId + extension);

    /// <summary>
    /// A null list fails and an empty list passes. Otherwise every sweep must be non-null, carry no
    /// Observation and belong to the record's own commission id.
    /// </summary>
    private bool HasValidPending(MetadataDriftRunRecord record)
        => record.PendingChangeProjections is not null
            && record.PendingChangeProjections.All(sweep => sweep is not null && sweep.Observation is null && sweep.CommissionId == record.CommissionId);

    private static Error UnsafeId(string commissionId) => Error.Create(
        "LOFT_COMMISSION_SET_ID_UNSAFE",
        $"'{commissionId}' is not a usable commissioning id.");

    /// <summary>
    /// Swallows cleanup errors so that the write failure already being returned is the one the
    /// caller sees.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
