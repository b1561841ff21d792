namespace Belrorex.Migrate.Bulk.Writers;

/// <summary>
/// Exact serialized output state. A checkpoint is valid only when the file on disk starts with
/// exactly these bytes and hashes to <see cref="Sha256" />.
/// </summary>
public sealed record OutputCheckpoint(
    long Length,
    long ResourcesWritten,
    string Sha256);
