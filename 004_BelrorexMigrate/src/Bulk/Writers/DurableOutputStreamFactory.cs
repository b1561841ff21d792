namespace Belrorex.Migrate.Bulk.Writers;

using System.IO;

/// <summary>
/// Opens the stream behind a durable output; overridable so another stream can be supplied.
/// </summary>
public class DurableOutputStreamFactory
{
    /// <summary>
    /// Opens one read/write stream on the output file with the given mode.
    /// </summary>
    public virtual System.IO.FileStream Open(
        string path,
        System.IO.FileMode mode) => new(
            path,
            mode,
            System.IO.FileAccess.ReadWrite,
            System.IO.FileShare.Read,
            bufferSize: 64 * 1024,
            options: System.IO.FileOptions.SequentialScan | System.IO.FileOptions.Asynchronous);
}
