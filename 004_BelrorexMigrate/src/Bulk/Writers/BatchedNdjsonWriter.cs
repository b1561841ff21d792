/*
 * Serializes FHIR resources to compact JSON, holds them in memory, and writes each batch as one
 * UTF-8 block with a '\n' after every line. A one-slot semaphore lets only one append, flush,
 * checkpoint or dispose touch the buffer, stream and hash at a time. Writers from OpenDurable also
 * keep a running SHA-256 of every byte written. CheckpointAsync forces those bytes to disk and
 * records length, line count and hash. Reopening with that record rereads and checks the prefix,
 * cuts off anything after it, and resumes hashing from there. After any failed stream write, a
 * sticky fault flag blocks append, flush and checkpoint, and dispose only releases resources.
 */
using System;
using System.Linq;
using System.Text;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;

namespace Belrorex.Migrate.Bulk.Writers;

/// <summary>
/// Writes FHIR JSON resources one per line while buffering, so each physical stream write
/// covers a full batch.
/// </summary>
public sealed class BatchedNdjsonWriter :
    INdjsonWriter,
    System.IAsyncDisposable
{
    /// <summary>
    /// One static serializer is shared by all instances and is used only by SerializeAsync.
    /// </summary>
    private static readonly Hl7.Fhir.Serialization.FhirJsonSerializer Serializer = new Hl7.Fhir.Serialization.FhirJsonSerializer();

    private readonly System.IO.Stream stream;
    private readonly bool ownsStream;
    /// <summary>
    /// Single-permit gate guarding buffer, stream, hash and the fault flag; every path that writes
    /// or reads them takes it first.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim gate = new System.Threading.SemaphoreSlim(1, 1);
    /// <summary>
    /// Serialized lines not yet written to the stream, sized so a full batch needs no regrowth.
    /// </summary>
    private readonly System.Collections.Generic.List<string> buffer;
    /// <summary>
    /// Null for writers from Open or the public constructor, which makes CheckpointAsync refuse
    /// them; on resume it already holds the validated prefix.
    /// </summary>
    private System.Security.Cryptography.IncrementalHash? hash;
    /// <summary>
    /// Counts only lines the stream accepted and is updated with Interlocked, so ResourcesWritten
    /// can be read without the gate.
    /// </summary>
    private long written;
    private bool disposed;
    /// <summary>
    /// Set when a stream write throws and never cleared, since the stream may then hold part of a
    /// batch.
    /// </summary>
    private bool faulted;

    /// <summary>Creates a batched writer over a stream the caller owns.</summary>
    public BatchedNdjsonWriter(System.IO.Stream stream, int batchSize)
        : this(stream, batchSize, ownsStream: false)
    {
    }

    /// <summary>
    /// ownsStream decides whether DisposeAsync disposes the stream; only the factory methods pass
    /// true.
    /// </summary>
    private BatchedNdjsonWriter(
        System.IO.Stream stream,
        int batchSize,
        bool ownsStream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        if(batchSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(batchSize), batchSize, "Batch size must be positive.");
        }

        if(!stream.CanWrite)
        {
            throw new System.ArgumentException("Stream must be writable.", nameof(stream));
        }

        this.stream = stream;
        this.ownsStream = ownsStream;
        this.BatchSize = batchSize;
        this.buffer = new System.Collections.Generic.List<string>(batchSize);
    }

    /// <summary>Opens a batched writer for one NDJSON output file.</summary>
    public static BatchedNdjsonWriter Open(string path, int batchSize)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(batchSize);

        // A bare file name yields an empty or null directory, so CreateDirectory is skipped and
        // the file lands in the working directory.
        string? directory = System.IO.Path.GetDirectoryName(path);

        if(!string.IsNullOrEmpty(directory))
        {
            System.IO.Directory.CreateDirectory(directory);
        }

        // FileMode.Create truncates any existing file, and FileShare.Read still lets readers open
        // it. No hash is created, so this writer cannot checkpoint.
        var stream = new System.IO.FileStream(
            path,
            System.IO.FileMode.Create,
            System.IO.FileAccess.Write,
            System.IO.FileShare.Read,
            bufferSize: 64 * 1024,
            options: System.IO.FileOptions.SequentialScan | System.IO.FileOptions.Asynchronous);

        return new BatchedNdjsonWriter(stream, batchSize, ownsStream: true);
    }

    /// <summary>
    /// Opens a durable output. Without a checkpoint the file is created and starts at
    /// byte/resource/hash zero; with one, writing resumes after the validated prefix.
    /// </summary>
    public static BatchedNdjsonWriter OpenDurable(
        string path,
        int batchSize,
        OutputCheckpoint? checkpoint = null,
        DurableOutputStreamFactory? streamFactory = null)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(batchSize);
        // Checkpoint metadata and link checks run before any directory is created or file opened.
        ValidateMetadataAndPath(path, checkpoint);
        string? directory = System.IO.Path.GetDirectoryName(path);

        // Only a fresh output creates its directory; a resume opens with FileMode.Open and fails
        // if the file is gone.
        if(checkpoint is null && !string.IsNullOrEmpty(directory))
        {
            System.IO.Directory.CreateDirectory(directory);
        }

        var stream = (streamFactory ?? new DurableOutputStreamFactory()).Open(
            path,
            checkpoint is null
                ? System.IO.FileMode.Create
                : System.IO.FileMode.Open);
        // The new hash is fed the validated prefix, so later batches extend the same digest the
        // checkpoint recorded.
        var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);

        try
        {
            if(checkpoint is not null)
            {
                ReadValidatedPrefix(stream, checkpoint, hash);
                // Cuts bytes written after the checkpoint, such as a batch written but never
                // checkpointed. For example, a 1,500-byte file with a 1,000-byte checkpoint loses
                // its last 500 bytes, and appending resumes at byte 1,000.
                stream.SetLength(checkpoint.Length);
                stream.Position = checkpoint.Length;
            }

            // The object initializer sets the private hash and counter after the constructor has
            // validated the stream.
            return new BatchedNdjsonWriter(stream, batchSize, ownsStream: true)
            {
                hash = hash,
                written = checkpoint?.ResourcesWritten ?? 0
            };
        }
        catch
        {
            // A failed open disposes both the hash and the stream before rethrowing, so no handle
            // stays open on the file.
            hash.Dispose();
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Validates that a committed output still contains the exact byte prefix and SHA-256 that
    /// its checkpoint records.
    /// </summary>
    public static void ValidatePrefix(string path, OutputCheckpoint checkpoint)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(path);
        System.ArgumentNullException.ThrowIfNull(checkpoint);
        ValidateMetadataAndPath(path, checkpoint);

        // Read-only and FileMode.Open, so validating never creates or truncates the output.
        using var stream = new System.IO.FileStream(
            path,
            System.IO.FileMode.Open,
            System.IO.FileAccess.Read,
            System.IO.FileShare.Read);
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        ReadValidatedPrefix(stream, checkpoint, hash);
    }

    private static void ValidateMetadataAndPath(
        string path,
        OutputCheckpoint? checkpoint)
    {
        // A SHA-256 digest is 32 bytes, so its hex form is exactly 64 characters; upper- or
        // lowercase digits both pass.
        if(checkpoint is OutputCheckpoint cp
            && (cp.Length < 0
                || cp.ResourcesWritten < 0
                || cp.Sha256 is null
                || cp.Sha256.Length != 64
                || !cp.Sha256.All(System.Uri.IsHexDigit)))
        {
            throw new System.IO.InvalidDataException(
                "Invalid output checkpoint metadata.");
        }

        var info = new System.IO.FileInfo(path);

        // LinkTarget catches symbolic links, and the attribute test catches other reparse points
        // on an existing path.
        if(info.LinkTarget is not null
            || (info.Exists
                && info.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint)))
        {
            throw new System.IO.IOException(
                "Refusing a symbolic-link or reparse-point export output.");
        }
    }

    private static void ReadValidatedPrefix(
        System.IO.Stream stream,
        OutputCheckpoint checkpoint,
        System.Security.Cryptography.IncrementalHash hash)
    {
        if(stream.Length < checkpoint.Length)
        {
            throw new System.IO.InvalidDataException(
                "Export output is shorter than its committed checkpoint.");
        }

        var buffer = new byte[64 * 1024];
        // Reads exactly Length bytes in 64 KiB chunks; for example, 150,000 bytes are read as
        // 65,536, 65,536 and 18,928.
        long remaining = checkpoint.Length;
        long newlines = 0;
        byte lastByte = 0;

        try
        {
            while(remaining > 0)
            {
                int read = stream.Read(
                    buffer,
                    0,
                    (int)Math.Min(buffer.Length, remaining));

                // A zero-byte read before the prefix is complete means the file shrank after the
                // length check.
                if(read == 0)
                {
                    throw new System.IO.EndOfStreamException(
                        "Export output ended within its committed prefix.");
                }

                hash.AppendData(buffer, 0, read);

                foreach(byte value in buffer.AsSpan(0, read))
                {
                    if(value == (byte)'\n')
                    {
                        newlines++;
                    }
                }

                // Only the last byte of the final chunk matters, because it shows whether the
                // prefix ends on a line boundary.
                lastByte = buffer[read - 1];
                remaining -= read;
            }

            // Compact JSON escapes newlines inside strings, so each '\n' ends exactly one resource
            // line. A non-empty prefix must end in '\n', and the hex hash must match in either
            // case. An empty checkpoint needs zero newlines and the empty-input hash.
            if(newlines != checkpoint.ResourcesWritten
                || (checkpoint.Length > 0 && lastByte != (byte)'\n')
                || !string.Equals(
                    System.Convert.ToHexString(hash.GetCurrentHash()),
                    checkpoint.Sha256,
                    System.StringComparison.OrdinalIgnoreCase))
            {
                throw new System.IO.InvalidDataException(
                    "Export output does not match its committed checkpoint.");
            }
        }
        finally
        {
            // The read buffer is wiped even when validation throws.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(buffer);
        }
    }

    /// <summary>
    /// Writes buffered lines, flushes them to disk and returns a checkpoint of the durable prefix.
    /// </summary>
    public async System.Threading.Tasks.Task<OutputCheckpoint> CheckpointAsync(
        System.Threading.CancellationToken cancellationToken)
    {
        System.ObjectDisposedException.ThrowIf(this.disposed, this);

        // Both a hash and a FileStream are required; a factory override returning a FileStream
        // subclass passes this check.
        if(this.hash is null || this.stream is not System.IO.FileStream file)
        {
            throw new System.InvalidOperationException("This writer was not opened for durable checkpointing.");
        }

        await this.gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            if(this.faulted)
            {
                throw new System.IO.IOException("Cannot checkpoint an output after a failed write.");
            }

            await this.FlushBufferLockedAsync(cancellationToken).ConfigureAwait(false);
            // FlushAsync moves FileStream's own buffer to the OS, then Flush(true) asks the OS to
            // put it on disk. The checkpoint is only durable in that order.
            await file.FlushAsync(cancellationToken).ConfigureAwait(false);
            file.Flush(flushToDisk: true);

            // The stream only writes sequentially from the prefix end, so Position equals total
            // bytes written. The lowercase hex matches what ValidateMetadataAndPath accepts.
            return new OutputCheckpoint(
                file.Position,
                this.ResourcesWritten,
                System.Convert.ToHexString(this.hash.GetCurrentHash()).ToLowerInvariant());
        }
        finally
        {
            this.gate.Release();
        }
    }

    /// <summary>Buffers one resource as its own NDJSON line.</summary>
    public async System.Threading.Tasks.Task AppendAsync(
        Resource resource,
        System.Threading.CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(resource);
        System.ObjectDisposedException.ThrowIf(this.disposed, this);

        // Checked before serializing to skip useless work, then rechecked under the gate because
        // another call may fail meanwhile.
        if(this.faulted)
        {
            throw new System.IO.IOException("Cannot append after a failed output write.");
        }

        // Serialization runs outside the gate, so concurrent callers do not wait on each other's
        // serialization.
        string json = await SerializeAsync(resource).ConfigureAwait(false);

        // Serialized, so resources written by concurrent bulk-export workers cannot
        // interleave their lines.
        await this.gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // DisposeAsync may have set the flag while this call waited for the gate.
            System.ObjectDisposedException.ThrowIf(this.disposed, this);

            if(this.faulted)
            {
                throw new System.IO.IOException("Cannot append after a failed output write.");
            }

            this.buffer.Add(json);

            // Reaching BatchSize triggers one stream write; with a batch size of 3, the third
            // append writes all three lines together.
            if(this.buffer.Count >= this.BatchSize)
            {
                await this.FlushBufferLockedAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            this.gate.Release();
        }
    }

    /// <summary>Writes any buffered lines and flushes the underlying stream.</summary>
    public async System.Threading.Tasks.Task FlushAsync(System.Threading.CancellationToken cancellationToken)
    {
        System.ObjectDisposedException.ThrowIf(this.disposed, this);

        await this.gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            if(this.faulted)
            {
                throw new System.IO.IOException("Cannot flush after a failed output write.");
            }

            await this.FlushBufferLockedAsync(cancellationToken).ConfigureAwait(false);
            // Unlike CheckpointAsync, this does not request a flush to disk.
            await this.stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            this.gate.Release();
        }
    }

    /// <summary>Flushes remaining lines and disposes an owned stream.</summary>
    public async System.Threading.Tasks.ValueTask DisposeAsync()
    {
        if(this.disposed)
        {
            return;
        }

        // The flag is set before waiting, so calls already queued on the gate throw
        // ObjectDisposedException once they get in.
        this.disposed = true;

        await this.gate.WaitAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);

        try
        {
            // After a fault the buffered lines are dropped rather than written.
            if(!this.faulted)
            {
                await this.FlushBufferLockedAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
                await this.stream.FlushAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
            }
        }
        finally
        {
            // Gate, hash and any owned stream are released even if the final flush throws.
            this.gate.Release();
            this.gate.Dispose();
            this.hash?.Dispose();

            if(this.ownsStream)
            {
                await this.stream.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>The configured lines-per-write threshold.</summary>
    public int BatchSize { get; }

    /// <summary>Lines the underlying stream has committed, not counting buffered ones.</summary>
    public long ResourcesWritten => System.Threading.Interlocked.Read(ref this.written);

    private async System.Threading.Tasks.Task FlushBufferLockedAsync(System.Threading.CancellationToken cancellationToken)
    {
        // An empty buffer causes no write and leaves the hash unchanged.
        if(this.buffer.Count == 0)
        {
            return;
        }

        // The capacity assumes about 256 characters per line and only presizes the builder.
        var block = new System.Text.StringBuilder(this.buffer.Count * 256);

        foreach(string line in this.buffer)
        {
            block.Append(line).Append('\n');
        }

        // The whole batch becomes one byte array, so each batch is a single stream write.
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(block.ToString());

        try
        {
            await this.stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
            // The hash is updated only after the write succeeds, so it covers exactly what the
            // stream accepted.
            this.hash?.AppendData(bytes);
        }
        catch
        {
            // Marks the writer faulted; the buffer is left as is and is never written again.
            this.faulted = true;
            throw;
        }

        // Lines are counted and cleared only after a successful write, so ResourcesWritten never
        // includes lines that were only buffered.
        System.Threading.Interlocked.Add(ref this.written, this.buffer.Count);
        this.buffer.Clear();
    }

    /// <summary>
    /// Serialization is synchronous and wrapped in an already-completed task.
    /// </summary>
    private static System.Threading.Tasks.Task<string> SerializeAsync(Resource resource) => System.Threading.Tasks.Task.FromResult(Serializer.SerializeToString(resource, pretty: false));
}
