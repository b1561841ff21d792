/*
 * Admits a local export directory for SQL emission by checking its manifest and declared NDJSON
 * files, and returns a snapshot holding the manifest's SHA-256 and a digest of each source file.
 * AdmitAsync checks, in order, the directory, the leftover checkpoint, the manifest's size and
 * shape, each output entry, and any undeclared NDJSON files, and stops at the first refusal.
 * VerifyAsync reruns the full admission and compares the result with an earlier snapshot, so a
 * change made during emission is caught. AcquireExistingLease opens an existing lock file without
 * sharing. For the caught IO, JSON and argument exception types, the methods return failure
 * Results with SQL_INGRESS_ codes instead of throwing.
 */
using Belrorex.Core;
using System.Security.Cryptography;
using System.Text.Json;

namespace Belrorex.Migrate.Sql;

public sealed class SqlExportAdmission
{
    /// <summary>
    /// Opens the lock with FileShare.None, so the open fails while another handle holds the file. A
    /// missing lock gives success with null. The caller owns the returned stream and must dispose
    /// it.
    /// </summary>
    public Result<FileStream?> AcquireExistingLease(string directory)
    {
        try
        {
            var fullDirectory = Path.GetFullPath(directory);
            var path = Path.Combine(fullDirectory, ".export.lock");
            var info = new FileInfo(path);
            // Checked before opening, so the lock file is never opened through a link or reparse
            // point.
            if (Redirected(info)) return Result<FileStream?>.Failure(Error.Create("SQL_INGRESS_SOURCE_UNSAFE", "The export lock must not be redirected."));
            return Result<FileStream?>.Success(info.Exists
                ? new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)
                : null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return Result<FileStream?>.Failure(Error.Create("SQL_INGRESS_SOURCE_BUSY", "The export is active or its existing lock cannot be read exclusively."));
        }
    }

    public async Task<Result<SqlExportSnapshot>> AdmitAsync(string directory, CancellationToken cancellationToken)
    {
        try
        {
            // Normalizing the path first gives every later combined path the same prefix. The full
            // paths stored in seen can then match the paths that enumeration returns further down.
            directory = Path.GetFullPath(directory);
            var folder = new DirectoryInfo(directory);
            if (!folder.Exists || Redirected(folder))
                return Refuse("SOURCE_UNSAFE", "Use an ordinary local export directory.");
            if (File.Exists(Path.Combine(directory, ".checkpoint.json")))
                return Refuse("EXPORT_INCOMPLETE", "The export still has a recovery checkpoint; finish or reconcile it before SQL emission.");
            var manifestPath = Path.Combine(directory, "manifest.json");
            var manifest = new FileInfo(manifestPath);
            if (Redirected(manifest)) return Refuse("SOURCE_UNSAFE", "The manifest must not be a link or reparse point.");
            // Picks the refusal code from the top-level directory only. If NDJSON files exist
            // there without a manifest, the code is MANIFEST_MISSING; otherwise it is NO_INPUT.
            if (!manifest.Exists)
                return Refuse(Directory.EnumerateFiles(directory, "*.ndjson").Any() ? "MANIFEST_MISSING" : "NO_INPUT",
                    "A completed local manifest is required. Run 'belrorex migrate run' first.");
            // The length is checked before reading, which bounds memory at 4 MiB (4,194,304
            // bytes).
            if (manifest.Length > 4 * 1024 * 1024) return Refuse("MANIFEST_INVALID", "The manifest exceeds the 4 MiB admission limit.");
            var bytes = await File.ReadAllBytesAsync(manifestPath, cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // Rejecting duplicate property names gives each required field one value.
            // requiresAccessToken must be the literal false, and transactionTime must be a string
            // that parses as a date.
            if (root.ValueKind != JsonValueKind.Object || Duplicate(root) ||
                !root.TryGetProperty("transactionTime", out var transaction) ||
                transaction.ValueKind != JsonValueKind.String ||
                !transaction.TryGetDateTimeOffset(out _) ||
                !root.TryGetProperty("request", out var request) ||
                request.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(request.GetString()) ||
                !root.TryGetProperty("requiresAccessToken", out var auth) || auth.ValueKind != JsonValueKind.False ||
                !root.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Array ||
                !root.TryGetProperty("error", out var errors) || errors.ValueKind != JsonValueKind.Array)
                return Refuse("MANIFEST_INVALID", "Required local completion metadata is missing or malformed.");
            // Any element in error refuses the export, even an empty object.
            if (errors.GetArrayLength() != 0) return Refuse("EXPORT_ERRORS", "The manifest declares export errors; reconcile them before SQL emission.");

            var sources = new List<SqlExportSource>();
            // The set is case-insensitive, so "Patient.ndjson" and "patient.ndjson" count as one
            // file.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in output.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object || Duplicate(entry) ||
                    !entry.TryGetProperty("type", out var typeElement) || typeElement.ValueKind != JsonValueKind.String ||
                    !entry.TryGetProperty("url", out var urlElement) || urlElement.ValueKind != JsonValueKind.String)
                    return Refuse("MANIFEST_INVALID", "Every output requires one type and one local path.");
                var type = typeElement.GetString()!;
                var relative = urlElement.GetString()!;
                // The type must start with an ASCII uppercase letter and contain only ASCII
                // letters and digits. For example, "Patient" passes, while "patient" and "Med-Req"
                // fail.
                if (type.Length == 0 || !char.IsAsciiLetterUpper(type[0]) || type.Any(c => !char.IsAsciiLetterOrDigit(c)))
                    return Refuse("MANIFEST_INVALID", "A resource type name is invalid.");
                if (!SafeRelativePath(relative)) return Refuse("SOURCE_UNSAFE", "Output paths must be relative .ndjson paths without traversal or URL encoding.");
                var full = Path.GetFullPath(Path.Combine(directory, relative));
                if (!seen.Add(full)) return Refuse("MANIFEST_INVALID", "A resource file is declared more than once.");
                // Walks the path one segment at a time, so intermediate directories are checked
                // for links as well as the file itself. For "a/b.ndjson" it checks directory/a,
                // then directory/a/b.ndjson.
                var current = directory;
                foreach (var segment in relative.Split('/'))
                {
                    current = Path.Combine(current, segment);
                    FileSystemInfo info = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
                    if (Redirected(info)) return Refuse("SOURCE_UNSAFE", "Declared resource paths must not traverse links or reparse points.");
                }
                if (!File.Exists(full)) return Refuse("SOURCE_MISSING", "A declared resource file is missing.");
                // count is optional and stays null when absent. A value of -1 or 3.5 is refused. A
                // non-numeric count makes TryGetInt64 throw InvalidOperationException, which the
                // catch turns into SOURCE_INVALID.
                long? count = null;
                if (entry.TryGetProperty("count", out var countElement))
                {
                    if (!countElement.TryGetInt64(out var parsed) || parsed < 0) return Refuse("MANIFEST_INVALID", "Declared resource counts must be nonnegative integers.");
                    count = parsed;
                }
                // The content digest is taken at admission time so that VerifyAsync can detect a
                // file rewritten later.
                sources.Add(new SqlExportSource(type, full, count, await DigestAsync(full, cancellationToken).ConfigureAwait(false)));
            }
            // The scan recurses into subdirectories, so undeclared NDJSON files are caught there
            // too. It skips reparse points, so it never descends through links. Because
            // IgnoreInaccessible is false, an unreadable folder throws and is refused instead of
            // being silently skipped.
            var enumeration = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false };
            if (Directory.EnumerateFiles(directory, "*", enumeration)
                .Any(path => path.EndsWith(".ndjson", StringComparison.OrdinalIgnoreCase) && !seen.Contains(path)))
                return Refuse("UNDECLARED_SOURCE", "An NDJSON file is absent from the manifest; reconcile the export rather than guessing its scope.");
            // Reached when output is an empty array.
            if (sources.Count == 0) return Refuse("NO_INPUT", "The completed manifest declares no resource files to load.");

            // The manifest digest covers exactly the bytes that were parsed, encoded as uppercase
            // hex.
            return Result<SqlExportSnapshot>.Success(new SqlExportSnapshot(
                directory, Convert.ToHexString(SHA256.HashData(bytes)), sources));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or JsonException or InvalidOperationException)
        {
            // Cancellation exceptions are not among the caught types, so they propagate to the
            // caller.
            return Refuse("SOURCE_INVALID", "The local export could not be admitted; check its manifest, files and permissions.");
        }
    }

    public async Task<Result<bool>> VerifyAsync(SqlExportSnapshot snapshot, CancellationToken cancellationToken)
    {
        // Any refusal on the rerun, for any reason, is reported as SOURCE_CHANGED. The sources are
        // compared element by element, in manifest order.
        var current = await AdmitAsync(snapshot.Directory, cancellationToken).ConfigureAwait(false);
        return current.IsFailure || current.Value.ManifestDigest != snapshot.ManifestDigest ||
               !current.Value.Sources.SequenceEqual(snapshot.Sources)
            ? Result<bool>.Failure(Error.Create("SQL_INGRESS_SOURCE_CHANGED",
                "The export changed during emission; no candidate script was published."))
            : Result<bool>.Success(true);
    }

    /// <summary>
    /// Accepts forward-slash relative paths ending in .ndjson and rejects backslashes, colons,
    /// percent signs and control characters. For example, "Patient.ndjson" passes, while
    /// "../x.ndjson", "a//b.ndjson" and "a%2Fb.ndjson" fail.
    /// </summary>
    private bool SafeRelativePath(string path) =>
        !string.IsNullOrWhiteSpace(path) && !Path.IsPathRooted(path) && !path.Any(c => c is '\\' or ':' or '%' || char.IsControl(c)) &&
        path.EndsWith(".ndjson", StringComparison.OrdinalIgnoreCase) &&
        path.Split('/').All(segment => segment.Length > 0 && segment is not "." and not "..");

    /// <summary>
    /// Returns true when the entry has a link target, or when it exists and carries the
    /// reparse-point attribute.
    /// </summary>
    private bool Redirected(FileSystemInfo info) => info.LinkTarget is not null || info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint);

    /// <summary>
    /// Comparison is ordinal, so "type" and "Type" are distinct names and not duplicates.
    /// </summary>
    private bool Duplicate(JsonElement element)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return element.EnumerateObject().Any(property => !seen.Add(property.Name));
    }

    private async Task<string> DigestAsync(string path, CancellationToken cancellationToken)
    {
        // FileShare.Read lets others read the file while it is being hashed but blocks writers.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
    }

    private Result<SqlExportSnapshot> Refuse(string code, string message)
        => Result<SqlExportSnapshot>.Failure(Error.Create($"SQL_INGRESS_{code}", message));
}
