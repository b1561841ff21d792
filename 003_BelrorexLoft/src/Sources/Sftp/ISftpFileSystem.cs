/*
 * Async-disposable SFTP access: connect, list the files under a path that match a glob, read a
 * file as text, move a file, and ensure a directory exists.
 */
namespace Belrorex.Loft.Sources.Sftp;

public interface ISftpFileSystem : IAsyncDisposable
{
    Task ConnectAsync(CancellationToken ct);
    IAsyncEnumerable<SftpFileEntry> ListFilesAsync(string path, string glob, CancellationToken ct);
    Task<string> ReadFileAsync(string path, CancellationToken ct);
    Task MoveFileAsync(string from, string to, CancellationToken ct);
    Task<bool> EnsureDirectoryAsync(string path, CancellationToken ct);
}
