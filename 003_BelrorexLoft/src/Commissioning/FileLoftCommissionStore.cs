/*
 * Stores each commission as a JSON document named after its id under one root directory, and
 * serializes changes through per-id lock files. Get and List both parse documents through
 * ReadFile, which turns parse and I/O errors into failure results instead of exceptions. Save and
 * SaveIfUnchanged both take the exclusive write lease first and then hand off to SaveCore, which
 * writes a temporary file and moves it over the document. Every path is built from an id only
 * after LoftCommissionIds.IsSafe accepts it, so documents and lock files stay inside the root.
 */
namespace Belrorex.Loft.Commissioning;

using Belrorex.Core;

/// <summary>
/// Validation commissions as one <c>{id}.commission.json</c> document per
/// commission.
/// </summary>
public sealed class FileLoftCommissionStore : ILoftCommissionStore
{
    /// <summary>
    /// List finds documents by this suffix, so lock files and the .tmp file that SaveCore writes
    /// are not read as commissions.
    /// </summary>
    private const string FileExtension = ".commission.json";

    private readonly string _root;

    /// <summary>
    /// A null root falls back to the profile folder; no directory is created here, only on the
    /// first lease or write.
    /// </summary>
    public FileLoftCommissionStore(string? root = null)
    {
        // Without a root, documents go under the user profile in ".belrorex/loft/commissions".
        _root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".belrorex", "loft", "commissions");
    }

    /// <summary>The directory that holds commission documents.</summary>
    public string Root => _root;

    public Result<IDisposable> AcquireCheckLease(string commissionId)
    {
        // The check lease has its own lock file, so holding it blocks other check leases for the
        // same id but not Save or SaveIfUnchanged.
        return AcquireLease(commissionId, ".check.lock");
    }

    private Result<IDisposable> AcquireLease(string commissionId, string extension)
    {
        if (!LoftCommissionIds.IsSafe(commissionId))
        {
            return Result<IDisposable>.Failure(Error.Create(
                "LOFT_COMMISSION_SET_ID_UNSAFE",
                "The commissioning id cannot be used for a lease."));
        }
        try
        {
            Directory.CreateDirectory(_root);
            // FileShare.None makes this open fail with an IOException while another handle holds
            // the same lock file, whether in this process or another. The caller owns the stream
            // and releases the lease by disposing it, but the lock file stays on disk. For id
            // "alpha" and ".write.lock", the file is root/alpha.write.lock.
            IDisposable lease = new FileStream(
                Path.Combine(_root, commissionId + extension),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
            return Result<IDisposable>.Success(lease);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // A busy lock, denied access and an unsupported path all map to the same busy failure.
            return Result<IDisposable>.Failure(Error.Create(
                "LOFT_COMMISSION_BUSY",
                "The commissioning lease is busy or unavailable. "
                + "No new check or update was admitted."));
        }
    }

    /// <summary>
    /// Commit an update only after proving that <paramref name="expected" />
    /// is still the stored document.
    /// </summary>
    public Result<LoftCommission> SaveIfUnchanged(
        LoftCommission commission,
        LoftCommission expected)
    {
        ArgumentNullException.ThrowIfNull(commission);
        // A null expected means the caller saw no stored document, so the update is allowed only
        // as a create.
        if (expected is not null && expected.CommissionId != commission.CommissionId)
        {
            return Result<LoftCommission>.Failure(Error.Create(
                "LOFT_COMMISSION_CONFLICT",
                "The expected commissioning identity does not match the proposed update."));
        }
        Result<IDisposable> lease = AcquireLease(
            commission.CommissionId,
            ".write.lock");
        if (lease.IsFailure)
        {
            return Result<LoftCommission>.Failure(lease.Error);
        }
        using (lease.Value)
        {
            // Existence and content are checked while the write lease is held, so no other Save or
            // SaveIfUnchanged on this id can write between this check and SaveCore.
            bool exists = Exists(commission.CommissionId);
            if (exists)
            {
                var current = Get(commission.CommissionId);
                if (current.IsFailure)
                {
                    // An unreadable stored document fails the update with its read error instead
                    // of being overwritten.
                    return current;
                }
                // The comparison uses serialized JSON, so expected must serialize exactly as the
                // stored copy does. A null expected against an existing document is a conflict,
                // because the caller believed it was creating one.
                if (expected is null ||
                    current.Value.ToJson() != expected.ToJson())
                {
                    return Result<LoftCommission>.Failure(Error.Create(
                        "LOFT_COMMISSION_CONFLICT",
                        "The commissioning changed after inspection. "
                        + "Read it again before proposing an update."));
                }
            }
            else if (expected is not null)
            {
                // A non-null expected with no stored document means that document is gone, so
                // nothing is recreated.
                return Result<LoftCommission>.Failure(Error.Create(
                    "LOFT_COMMISSION_CONFLICT",
                    "The inspected commissioning is no longer present. "
                    + "No update was written."));
            }
            return SaveCore(commission);
        }
    }

    public Result<IReadOnlyList<LoftCommission>> List()
    {
        if (!Directory.Exists(_root))
        {
            return Result<IReadOnlyList<LoftCommission>>.Success(Array.Empty<LoftCommission>());
        }
        var loaded = new List<LoftCommission>();
        // Paths are read in ordinal order, so the read order is fixed.
        foreach (var path in Directory.EnumerateFiles(_root, "*" + FileExtension)
                     .OrderBy(f => f, StringComparer.Ordinal))
        {
            var read = ReadFile(path);
            if (read.IsFailure)
            {
                // The first unreadable document fails the whole listing, and no partial list is
                // returned.
                return Result<IReadOnlyList<LoftCommission>>.Failure(read.Error);
            }
            loaded.Add(read.Value);
        }
        // The result is ordered by each document's stored id rather than by its file name.
        return Result<IReadOnlyList<LoftCommission>>.Success(loaded
            .OrderBy(c => c.CommissionId, StringComparer.Ordinal)
            .ToArray());
    }

    public Result<LoftCommission> Get(string commissionId)
    {
        if (!LoftCommissionIds.IsSafe(commissionId))
        {
            return Result<LoftCommission>.Failure(Error.Create(
                "LOFT_COMMISSION_SET_ID_UNSAFE",
                $"'{commissionId}' is not a usable commissioning id."));
        }
        var path = PathFor(commissionId);
        // The file can disappear between this check and the read; ReadFile then reports it as
        // unreadable, since FileNotFoundException is an IOException.
        if (!File.Exists(path))
        {
            return Result<LoftCommission>.Failure(Error.Create(
                "LOFT_COMMISSION_NOT_FOUND",
                $"No commissioning is imported under id '{commissionId}'."));
        }
        return ReadFile(path);
    }

    public bool Exists(string commissionId) =>
        LoftCommissionIds.IsSafe(commissionId) && File.Exists(PathFor(commissionId));

    public Result<LoftCommission> Save(LoftCommission commission)
    {
        ArgumentNullException.ThrowIfNull(commission);
        Result<IDisposable> lease = AcquireLease(
            commission.CommissionId,
            ".write.lock");
        if (lease.IsFailure)
        {
            return Result<LoftCommission>.Failure(lease.Error);
        }
        using (lease.Value)
        {
            return SaveCore(commission);
        }
    }

    private Result<LoftCommission> SaveCore(LoftCommission commission)
    {
        // SaveCore checks the id itself, so it never builds a path from an unsafe id, whichever
        // caller reaches it.
        if (!LoftCommissionIds.IsSafe(commission.CommissionId))
        {
            return Result<LoftCommission>.Failure(Error.Create(
                "LOFT_COMMISSION_SET_ID_UNSAFE",
                $"'{commission.CommissionId}' is not a usable commissioning id."));
        }
        var path = PathFor(commission.CommissionId);
        var tempPath = path + ".tmp";
        try
        {
            Directory.CreateDirectory(_root);
            // Only the .tmp sibling is written directly, so a write that fails partway leaves the
            // previous document untouched; the move then replaces the document in one step.
            File.WriteAllText(tempPath, commission.ToJson());
            File.Move(tempPath, path, overwrite: true);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // The partial .tmp file is removed so it does not linger, and any failure of that
            // cleanup is ignored.
            TryDelete(tempPath);
            return Result<LoftCommission>.Failure(Error.Create(
                "LOFT_COMMISSION_STORE_WRITE_FAILED",
                $"Could not write the commissioning to '{path}': {ex.Message}"));
        }
        // The caller gets back the instance it passed in, not a copy re-read from disk.
        return Result<LoftCommission>.Success(commission);
    }

    private string PathFor(string commissionId) => Path.Combine(_root, commissionId + FileExtension);

    private static Result<LoftCommission> ReadFile(string path)
    {
        try
        {
            return Result<LoftCommission>.Success(
                LoftCommission.FromJson(File.ReadAllText(path)));
        }
        catch (Exception ex) when (
            ex is System.Text.Json.JsonException or ArgumentException
                or IOException or UnauthorizedAccessException)
        {
            // Malformed JSON, argument errors from parsing and I/O or access errors all become one
            // unreadable failure that names the path.
            return Result<LoftCommission>.Failure(Error.Create(
                "LOFT_COMMISSION_STORE_UNREADABLE",
                $"The commissioning at '{path}' could not be read: {ex.Message}"));
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best-effort cleanup only; the real failure was already reported.
        }
    }
}
