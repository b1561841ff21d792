/*
 * Reads, lists, renames and creates entries on one remote SMB share, turning share-wide UNC paths
 * into share-relative ones for SMBLibrary. One client, tree store and connection flag are shared
 * by every operation. Each public operation first calls ConnectAsync, which logs in and connects
 * to the share once. It then runs its blocking SMBLibrary work on the thread pool while holding a
 * one-permit semaphore, so only one operation talks to the store at a time. DisposeAsync waits for
 * that same semaphore before it tears down the session.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Ingestion;
using SMBLibrary;
using SMBLibrary.Client;
using FileAttributes = SMBLibrary.FileAttributes;

namespace Belrorex.Loft.Sources.Smb;

/// <summary>
/// <see cref="ISmbFileSystem"/> implementation backed by <c>SMBLibrary</c>.
/// <c>move_after_pickup</c> requires a rename on the remote share.
///
/// One authenticated SMB2/3 session per instance — connected lazily on first use.
/// All public methods are serialised through a single semaphore gate; the
/// underlying SMB2Client is not documented as thread-safe so we keep at most one
/// in-flight call.
/// </summary>
public sealed class SmbLibraryFileSystem : ISmbFileSystem, IAsyncDisposable
{
    private readonly SmbShareSourceOptions _options;
    private readonly ILogger<SmbLibraryFileSystem> _logger;
    private readonly SmbUncPath _unc;

    /// <summary>
    /// A single permit makes every SMBLibrary call exclusive. SemaphoreSlim is not reentrant, so
    /// code already holding it must not call ConnectAsync or RunWithStoreAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Kept after connecting because ReadFileAsync needs its MaxReadSize to choose a chunk size.
    /// </summary>
    private SMB2Client? _client;
    private ISMBFileStore? _fileStore;
    /// <summary>
    /// Set only after connect, login and tree connect have all succeeded, so a failed attempt
    /// leaves the next call free to retry from scratch.
    /// </summary>
    private bool _connected;
    private bool _disposed;

    /// <summary>Builds a file system over <paramref name="options"/>' SMB share settings.</summary>
    public SmbLibraryFileSystem(SmbShareSourceOptions options, ILogger<SmbLibraryFileSystem> logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The configured share path fixes the server and share for the whole session.
        // ToShareRelative rejects any path on another share.
        _unc = SmbUncPath.Parse(options.SharePath);
    }

    /// <inheritdoc />
    public async Task ConnectAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // This fast-path check runs without the gate. The check is repeated inside the gate
        // because another caller may have finished connecting while this one waited.
        if (_connected)
        {
            return;
        }
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_connected)
            {
                return;
            }
            // Connect, Login and TreeConnect are synchronous, blocking SMBLibrary calls, so they
            // are pushed to the thread pool rather than run on the caller's thread.
            await Task.Run(() =>
            {
                var client = new SMB2Client();
                var ip = ResolveServer(_unc.Server);
                if (!client.Connect(ip, SMBTransportType.DirectTCPTransport))
                {
                    throw new InvalidOperationException($"SMB connect to '{_unc.Server}' ({ip}) failed");
                }
                var status = client.Login(_options.Domain ?? string.Empty, _options.Username, _options.Password);
                if (status != NTStatus.STATUS_SUCCESS)
                {
                    // A login failure disconnects the transport before throwing, so no half-open
                    // client is kept. _client stays null.
                    client.Disconnect();
                    throw new UnauthorizedAccessException($"SMB login as '{_options.Username}' on '{_unc.Server}' failed: {status}");
                }
                var store = client.TreeConnect(_unc.ShareName, out var treeStatus);
                if (treeStatus != NTStatus.STATUS_SUCCESS || store is null)
                {
                    // A failed tree connect logs off and disconnects, undoing the session that was
                    // just set up.
                    client.Logoff();
                    client.Disconnect();
                    throw new InvalidOperationException($"SMB TreeConnect to share '{_unc.ShareName}' on '{_unc.Server}' failed: {treeStatus}");
                }
                _client = client;
                _fileStore = store;
                _connected = true;
                _logger.LogInformation("SMB connected: server={Server} share={Share} user={User}", _unc.Server, _unc.ShareName, _options.Username);
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<SmbFileEntry> ListFilesAsync(string path, string? glob, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // The whole listing is collected into a list while the gate is held. The gate is released
        // before any entry is yielded, so a slow consumer never blocks other operations.
        var entries = await RunWithStoreAsync(store =>
        {
            var shareRelative = ToShareRelative(path);
            var createStatus = store.CreateFile(out var handle, out _, shareRelative, AccessMask.GENERIC_READ,
                FileAttributes.Directory, ShareAccess.Read | ShareAccess.Write, CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_DIRECTORY_FILE, null);
            if (createStatus != NTStatus.STATUS_SUCCESS || handle is null)
            {
                throw new InvalidOperationException($"SMB open directory '{path}' failed: {createStatus}");
            }
            try
            {
                // STATUS_NO_SUCH_FILE means nothing matched the pattern, so it yields an empty
                // sequence instead of an error. A null glob lists everything with "*".
                var queryStatus = store.QueryDirectory(out var files, handle, glob ?? "*", FileInformationClass.FileDirectoryInformation);
                if (queryStatus == NTStatus.STATUS_NO_SUCH_FILE)
                {
                    return new List<SmbFileEntry>();
                }
                if (queryStatus != NTStatus.STATUS_SUCCESS)
                {
                    throw new InvalidOperationException($"SMB QueryDirectory '{path}' (glob='{glob}') failed: {queryStatus}");
                }
                var list = new List<SmbFileEntry>();
                foreach (var file in files)
                {
                    if (file is not FileDirectoryInformation info)
                    {
                        continue;
                    }
                    if (info.FileName is "." or "..")
                    {
                        continue;
                    }
                    // Subdirectories and the dot entries are skipped, so only plain files are
                    // returned, one level deep.
                    if ((info.FileAttributes & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        continue;
                    }
                    // The entry keeps the full UNC path, so it can be passed straight back to
                    // ReadFileAsync or MoveFileAsync.
                    var fullPath = JoinSmb(path, info.FileName);
                    list.Add(new SmbFileEntry(fullPath, info.FileName, new DateTimeOffset(info.LastWriteTime, TimeSpan.Zero), info.EndOfFile));
                }
                return list;
            }
            finally
            {
                store.CloseFile(handle);
            }
        }, ct).ConfigureAwait(false);
        foreach (var entry in entries)
        {
            ct.ThrowIfCancellationRequested();
            yield return entry;
        }
    }

    /// <inheritdoc />
    public async Task<string> ReadFileAsync(string path, CancellationToken ct)
    {
        return await RunWithStoreAsync(store =>
        {
            var shareRelative = ToShareRelative(path);
            var createStatus = store.CreateFile(out var handle, out _, shareRelative, AccessMask.GENERIC_READ | AccessMask.SYNCHRONIZE,
                FileAttributes.Normal, ShareAccess.Read, CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SEQUENTIAL_ONLY, null);
            if (createStatus != NTStatus.STATUS_SUCCESS || handle is null)
            {
                throw new InvalidOperationException($"SMB open file '{path}' failed: {createStatus}");
            }
            try
            {
                var buffer = new System.IO.MemoryStream();
                long offset = 0;
                // Reads are capped at 64 KiB or the server's limit, whichever is smaller. For
                // example, a 150 KiB file with a larger limit is read at offsets 0, 65536 and
                // 131072, and that last read returns 22528 bytes. The next read, at 153600,
                // returns STATUS_END_OF_FILE and ends the loop.
                var chunkSize = (int)Math.Min(_client!.MaxReadSize, 64 * 1024);
                while (true)
                {
                    var readStatus = store.ReadFile(out var chunk, handle, offset, chunkSize);
                    if (readStatus is NTStatus.STATUS_END_OF_FILE)
                    {
                        break;
                    }
                    if (readStatus != NTStatus.STATUS_SUCCESS)
                    {
                        throw new InvalidOperationException($"SMB read '{path}' at offset {offset} failed: {readStatus}");
                    }
                    // An empty chunk also ends the loop, so a server that reports success with no
                    // data at the end cannot cause an endless loop.
                    if (chunk is null || chunk.Length == 0)
                    {
                        break;
                    }
                    buffer.Write(chunk, 0, chunk.Length);
                    offset += chunk.Length;
                }
                // The bytes are decoded as UTF-8. A leading byte-order mark is kept in the string
                // as U+FEFF.
                return System.Text.Encoding.UTF8.GetString(buffer.ToArray());
            }
            finally
            {
                store.CloseFile(handle);
            }
        }, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task MoveFileAsync(string from, string to, CancellationToken ct)
    {
        await RunWithStoreAsync<object?>(store =>
        {
            var fromRelative = ToShareRelative(from);
            var toRelative = ToShareRelative(to);
            // The file is opened with no sharing, so the rename fails while another client has the
            // file open.
            var createStatus = store.CreateFile(out var handle, out _, fromRelative, AccessMask.GENERIC_ALL,
                FileAttributes.Normal, ShareAccess.None, CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_NON_DIRECTORY_FILE, null);
            if (createStatus != NTStatus.STATUS_SUCCESS || handle is null)
            {
                throw new InvalidOperationException($"SMB open '{from}' for rename failed: {createStatus}");
            }
            try
            {
                // The target is share-relative. Because ReplaceIfExists is false, an existing file
                // at the destination makes the rename fail and throw.
                var info = new FileRenameInformationType2
                {
                    FileName = toRelative,
                    ReplaceIfExists = false,
                    RootDirectory = 0,
                };
                var setStatus = store.SetFileInformation(handle, info);
                if (setStatus != NTStatus.STATUS_SUCCESS)
                {
                    throw new InvalidOperationException($"SMB rename '{from}' -> '{to}' failed: {setStatus}");
                }
                // RunWithStoreAsync needs a result type, so this action returns a null object.
                return null;
            }
            finally
            {
                store.CloseFile(handle);
            }
        }, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<bool> EnsureDirectoryAsync(string path, CancellationToken ct)
    {
        return await RunWithStoreAsync(store =>
        {
            var shareRelative = ToShareRelative(path);
            var createStatus = store.CreateFile(out var openHandle, out _, shareRelative, AccessMask.GENERIC_READ,
                FileAttributes.Directory, ShareAccess.Read | ShareAccess.Write, CreateDisposition.FILE_OPEN,
                CreateOptions.FILE_DIRECTORY_FILE, null);
            // If the directory already exists, it is opened, closed and reported as present
            // without creating anything.
            if (createStatus == NTStatus.STATUS_SUCCESS && openHandle is not null)
            {
                store.CloseFile(openHandle);
                return true;
            }
            // FILE_CREATE only creates a new directory. Any failure here is logged and returned as
            // false rather than thrown. A path on another share still throws from ToShareRelative.
            var createDirStatus = store.CreateFile(out var newHandle, out _, shareRelative, AccessMask.GENERIC_WRITE,
                FileAttributes.Directory, ShareAccess.Read | ShareAccess.Write, CreateDisposition.FILE_CREATE,
                CreateOptions.FILE_DIRECTORY_FILE, null);
            if (createDirStatus == NTStatus.STATUS_SUCCESS && newHandle is not null)
            {
                store.CloseFile(newHandle);
                return true;
            }
            _logger.LogWarning("SMB ensure directory '{Path}' could not be created: {Status}", path, createDirStatus);
            return false;
        }, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set before waiting, so later ConnectAsync calls throw
        // ObjectDisposedException while an in-flight operation finishes.
        _disposed = true;
        // The wait has no token, so disposal always lets a running operation complete before it
        // closes the session.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The tree, session and transport are closed in that order. Each step has its own try,
            // so one failure does not skip the rest.
            try { _fileStore?.Disconnect(); } catch { /* best-effort */ }
            try { _client?.Logoff(); } catch { /* best-effort */ }
            try { _client?.Disconnect(); } catch { /* best-effort */ }
            _fileStore = null;
            _client = null;
            _connected = false;
        }
        finally
        {
            _gate.Release();
            _gate.Dispose();
        }
    }

    private async Task<T> RunWithStoreAsync<T>(Func<ISMBFileStore, T> action, CancellationToken ct)
    {
        // Connecting must finish before the gate is taken, because ConnectAsync takes and releases
        // the same gate itself and would deadlock otherwise.
        await ConnectAsync(ct).ConfigureAwait(false);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_fileStore is null)
            {
                throw new InvalidOperationException("SMB file store not connected");
            }
            // The token only stops the action from starting. Once running, a blocking SMB call
            // runs to completion while the gate is held.
            return await Task.Run(() => action(_fileStore), ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Convert <c>\\server\share\a\b</c> to the share-relative <c>a\b</c> the
    /// SMBLibrary file store expects. Validates that the path is on the same
    /// share we're connected to.
    /// </summary>
    private string ToShareRelative(string sharePath)
    {
        // For example, "\\srv\data\in\x.csv" on a session for srv\data becomes "in\x.csv". Server
        // and share are compared case-insensitively.
        var parsed = SmbUncPath.Parse(sharePath);
        if (!string.Equals(parsed.Server, _unc.Server, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(parsed.ShareName, _unc.ShareName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Path '{sharePath}' is on a different share than the active session ({_unc.Server}\\{_unc.ShareName})");
        }
        return parsed.RelativePath;
    }

    private static string JoinSmb(string left, string right)
    {
        // For example, "\\srv\data\in\" and "a.csv" give "\\srv\data\in\a.csv". An empty left side
        // returns just the trimmed right side.
        var trimmedLeft = left.TrimEnd('\\', '/');
        var trimmedRight = right.TrimStart('\\', '/');
        return string.IsNullOrEmpty(trimmedLeft) ? trimmedRight : $"{trimmedLeft}\\{trimmedRight}";
    }

    private static string ResolveServer(string serverNameOrAddress)
    {
        // Allow IP literals; otherwise DNS-resolve the host.
        if (IPAddress.TryParse(serverNameOrAddress, out _))
        {
            // An IP literal is returned unchanged, with no DNS lookup.
            return serverNameOrAddress;
        }
        try
        {
            var addrs = Dns.GetHostAddresses(serverNameOrAddress);
            var v4 = Array.Find(addrs, a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            // The first IPv4 address is preferred, falling back to the first address of any
            // family. An empty result throws on indexing, and that error is wrapped with the other
            // lookup failures below.
            return (v4 ?? addrs[0]).ToString();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"DNS resolution for SMB server '{serverNameOrAddress}' failed", ex);
        }
    }

    /// <summary>Parsed UNC share path: <c>\\server\share\sub\path</c>.</summary>
    internal readonly record struct SmbUncPath(string Server, string ShareName, string RelativePath)
    {
        /// <summary>Parse <c>\\server\share[\sub[\path]]</c> (or <c>/</c>-separated) into its parts.</summary>
        public static SmbUncPath Parse(string sharePath)
        {
            if (string.IsNullOrWhiteSpace(sharePath))
            {
                throw new ArgumentException("SMB share path is required", nameof(sharePath));
            }
            // Forward slashes become backslashes and empty segments are dropped. For example,
            // "//srv/data//in/sub" gives server "srv", share "data" and relative path "in\sub".
            var normalised = sharePath.Replace('/', '\\').TrimStart('\\');
            var parts = normalised.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            // A path with only a server, such as "\\srv", is rejected because it names no share.
            if (parts.Length < 2)
            {
                throw new ArgumentException($"SMB share path '{sharePath}' must be of the form \\\\server\\share[\\subpath]", nameof(sharePath));
            }
            var server = parts[0];
            var share = parts[1];
            // A bare share path has an empty relative part, which addresses the share's root
            // directory.
            var relative = parts.Length > 2 ? string.Join('\\', parts, 2, parts.Length - 2) : string.Empty;
            return new SmbUncPath(server, share, relative);
        }
    }
}
