/*
 * Grants exclusive use of an export directory by keeping a lock file open with FileShare.None
 * until Dispose. Acquire refuses a linked directory or lock file and creates the directory if
 * needed. Expected I/O and access errors come back as a failed Result, not as exceptions.
 */
using Belrorex.Core;

namespace Belrorex.Migrate.Resume;

/// <summary>
/// Exclusive operating-system-backed exporter lease. The OS releases the lock if the
/// process exits or crashes, so no stale lockfile expiration policy is needed.
/// </summary>
public sealed class ExportDirectoryLease : IDisposable
{
    public const string FileName = ".export.lock";
    /// <summary>
    /// Holding this stream open is the lease.
    /// </summary>
    private readonly FileStream _stream;

    private ExportDirectoryLease(FileStream stream)
    {
        _stream = stream;
    }

    public static Result<ExportDirectoryLease> Acquire(string outputDirectory)
    {
        try
        {
            string directory = Path.GetFullPath(outputDirectory);
            var directoryInfo = new DirectoryInfo(directory);
            if (directoryInfo.LinkTarget is not null ||
                (directoryInfo.Exists && directoryInfo.Attributes.HasFlag(FileAttributes.ReparsePoint)))
                return Result<ExportDirectoryLease>.Failure(Error.Validation(
                    "Export directory must not be a symbolic link or reparse point.", "OutputDirectory"));
            directoryInfo.Create();
            string path = Path.Combine(directoryInfo.FullName, FileName);
            var fileInfo = new FileInfo(path);
            if (fileInfo.LinkTarget is not null ||
                (fileInfo.Exists && fileInfo.Attributes.HasFlag(FileAttributes.ReparsePoint)))
                return Result<ExportDirectoryLease>.Failure(Error.Validation(
                    "Export lock must not be a symbolic link or reparse point.", "OutputDirectory"));
            // OpenOrCreate reuses a lock file left by an earlier run. A second open from another
            // process fails with an IOException, which becomes the failure below.
            var stream = new FileStream(
                path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return Result<ExportDirectoryLease>.Success(new ExportDirectoryLease(stream));
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
            ArgumentException or NotSupportedException)
        {
            return Result<ExportDirectoryLease>.Failure(Error.Validation(
                "Cannot acquire exclusive export-directory access. Another export may be active, or the directory may be inaccessible. No checkpoint was changed.",
                "OutputDirectory"));
        }
    }

    /// <summary>
    /// Closing the stream releases the lease and leaves the lock file on disk.
    /// </summary>
    public void Dispose() => _stream.Dispose();
}
