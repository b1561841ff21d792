/*
 * Internal file-system seam for creating directories and writing text files asynchronously.
 */
namespace Belrorex.Loft.Service;

internal interface IServiceFileSystem
{
    void CreateDirectory(string path);

    Task WriteAllTextAsync(string path, string contents, CancellationToken cancellationToken);
}
