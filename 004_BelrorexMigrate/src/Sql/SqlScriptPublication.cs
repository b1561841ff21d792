/*
 * Publishes a generated SQL script by letting a caller-supplied writer render into a hidden
 * temporary file beside the destination, hashing that file with SHA-256, and then moving it over
 * the final name. Path checks run first: the destination must not resolve to any source path, and
 * neither its directory nor the file itself may be a symbolic link or reparse point. Cancellation
 * and I/O failures inside the write come back as Result failures with a code rather than
 * exceptions. The finally block deletes the temporary file on every path, so only a completed,
 * hashed script can appear under the final name.
 */
using System.Security.Cryptography;
using System.Text;
using Belrorex.Core;
using Belrorex.Core.Infrastructure.Sql;

namespace Belrorex.Migrate.Sql;

/// <summary>
/// Publishes a generated SQL migration as a bounded, all-or-nothing local artifact.
/// The renderer writes beneath a same-directory temporary file; only its OS-atomic replacement may
/// expose the final name. Any read, rename, buffering, or cancellation failure therefore leaves no complete-looking
/// script behind. Final contents receive a fingerprint.
/// </summary>
public sealed class SqlScriptPublication
{
    /// <summary>Render a temporary script, fingerprint it, and atomically install the final artifact.</summary>
    public async Task<Result<SqlScriptSummary>> PublishAsync(
        string outputPath,
        IReadOnlyList<string> sourcePaths,
        Func<TextWriter, Task<Result<SqlScriptSummary>>> write,
        CancellationToken cancellationToken)
    {
        // The comparison ignores case, so paths that differ only in letter case count as aliases
        // even on case-sensitive file systems.
        var destination = Path.GetFullPath(outputPath);
        if (sourcePaths.Any(path => string.Equals(Path.GetFullPath(path), destination, StringComparison.OrdinalIgnoreCase)))
            return Failure("sql_script_alias_rejected",
                $"The SQL script path '{destination}' aliases one of its source paths.");

        var directory = Path.GetDirectoryName(destination)!;
        if (UnsafeDirectory(directory))
            return Failure("sql_script_path_rejected", $"The script directory '{directory}' must be a non-symbolic directory.");
        Directory.CreateDirectory(directory);
        if (UnsafeFile(destination))
            return Failure("sql_script_path_rejected", $"The script destination '{destination}' must be a non-symbolic file path.");
        // The temporary file sits in the destination's own directory and carries the process id
        // and a fresh GUID, so concurrent publishers get distinct names.
        var temporaryPath = Path.Combine(
            directory,
            $".{Path.GetFileName(destination)}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp");
        FileStream? temporary = null;
        SqlScriptSummary written;

        try
        {
            // CreateNew throws if the temporary name already exists instead of reusing someone
            // else's file.
            temporary = new FileStream(temporaryPath, Options(FileMode.CreateNew));
            // The writer is created with leaveOpen, so this outer await using is what closes the
            // stream before the file is reopened for hashing.
            await using (temporary)
            await using (var writer = new StreamWriter(
                temporary,
                new UTF8Encoding(false),
                bufferSize: 65536,
                leaveOpen: true))
            {
                var result = await write(writer).ConfigureAwait(false);
                // A writer failure is returned unchanged; the finally block still removes the
                // partial temporary file.
                if (!result.IsSuccess) return result;
                written = result.Value;
                await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // Hashing rereads the closed file from disk, so the fingerprint covers exactly the
            // bytes that get moved.
            var fileFingerprint = await FingerprintAsync(temporaryPath, cancellationToken).ConfigureAwait(false);
            if (fileFingerprint is null)
                return Failure("sql_script_output_unreadable", "The temporary script could not be verified before publication.");

            // Atomic rename: the destination wins exactly once and never becomes a partly-written SQL transaction.
            File.Move(temporaryPath, destination, overwrite: true);
            // The writer's summary is copied with the full destination path and a single
            // fingerprint entry keyed by that path.
            return Result<SqlScriptSummary>.Success(written with
            {
                OutputPath = destination,
                SourceFingerprints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    [destination] = fileFingerprint
                }
            });
        }
        catch (OperationCanceledException fault)
        {
            return Failure("sql_script_write_cancelled",
                $"SQL publication was cancelled before the script became visible: {fault.Message}");
        }
        catch (Exception fault) when (fault is IOException or UnauthorizedAccessException or ObjectDisposedException)
        {
            return Failure("sql_script_write_failed",
                $"Could not write and atomically publish the script '{destination}': {fault.Message}");
        }
        finally
        {
            if (temporary is not null) await temporary.DisposeAsync().ConfigureAwait(false);
            // After a successful move the temporary path no longer exists, so this only cleans up
            // after failures; a failed delete is ignored.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch (IOException) { }
        }
    }

    private FileStreamOptions Options(FileMode mode)
    {
        var options = new FileStreamOptions
        {
            Mode = mode,
            Access = FileAccess.ReadWrite,
            Share = FileShare.None,
            BufferSize = 65536,
            Options = FileOptions.Asynchronous
        };
        // On Unix the new file is readable and writable by its owner only; this creation mode is
        // not applied on Windows.
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        return options;
    }

    /// <summary>
    /// A path that does not exist yet is accepted; an existing directory, a link, or a reparse
    /// point is rejected.
    /// </summary>
    private bool UnsafeFile(string path)
    {
        var info = new FileInfo(path);
        return Directory.Exists(path) || info.LinkTarget is not null ||
            (info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint));
    }

    private bool UnsafeDirectory(string path)
    {
        var info = new DirectoryInfo(path);
        return File.Exists(path) || info.LinkTarget is not null ||
            (info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint));
    }

    private async Task<string?> FingerprintAsync(string path, CancellationToken cancellationToken)
    {
        // A missing file yields null, which PublishAsync reports as sql_script_output_unreadable.
        if (!File.Exists(path)) return null;
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        // The 32-byte SHA-256 digest becomes 64 uppercase hexadecimal characters.
        return Convert.ToHexString(hash);
    }

    private Result<SqlScriptSummary> Failure(string code, string message) =>
        Result<SqlScriptSummary>.Failure(Error.Create(code, message));
}
