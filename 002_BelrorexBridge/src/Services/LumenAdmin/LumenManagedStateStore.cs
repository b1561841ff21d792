/*
 * Stores one LumenManagedState as camel-cased, indented JSON at a path resolved once from
 * configuration, and lets callers load, save or delete it. Every public async operation holds a
 * one-slot semaphore, so operations on the same instance never overlap. I/O, permission and JSON
 * errors become Result failures with error codes instead of exceptions. A save writes a uniquely
 * named temporary file in the target directory, limits permissions to the owner on non-Windows
 * systems, and then moves it over the target. A missing file on load counts as success with no
 * state.
 */
using Belrorex.Bridge.Configuration;
using Belrorex.Core;

namespace Belrorex.Bridge.Services.LumenAdmin;

public sealed class LumenManagedStateStore
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
    private readonly string _path;
    /// <summary>
    /// Lets one file operation run at a time. Each public async method waits on it first and
    /// releases it in its outer finally, so early returns and failures also free it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LumenManagedStateStore(LumenAdminConfiguration configuration)
    {
        _path = configuration.ResolveStatePath();
    }

    public string Path => _path;

    public async Task<Result<LumenManagedState?>> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // An absent file is not an error. Success with null means nothing is stored yet, which
            // callers can tell apart from a failure.
            if (!File.Exists(_path))
            {
                return Result<LumenManagedState?>.Success(null);
            }

            try
            {
                var json = await File.ReadAllTextAsync(_path, cancellationToken);
                var state = System.Text.Json.JsonSerializer.Deserialize<LumenManagedState>(json, JsonOptions);
                // A file holding the JSON literal null deserializes to null. It is reported as
                // invalid, not as absent state.
                return state is null
                    ? Result<LumenManagedState?>.Failure(Error.Create("MANAGED_STATE_INVALID", "The Lumen managed state file is empty.", null))
                    : Result<LumenManagedState?>.Success(state);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                return Result<LumenManagedState?>.Failure(Error.Create(
                    "MANAGED_STATE_UNREADABLE",
                    "The Lumen managed state could not be read.",
                    exception.Message));
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public string Serialize(LumenManagedState state) => System.Text.Json.JsonSerializer.Serialize(state, JsonOptions);

    public async Task<Result> SaveAsync(LumenManagedState state, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var directory = System.IO.Path.GetDirectoryName(_path);
            // GetDirectoryName returns null or empty for a bare name such as "state.json" or for a
            // root. With no directory there is nowhere to put the temporary file.
            if (string.IsNullOrWhiteSpace(directory))
            {
                return Result.Failure(Error.Create("MANAGED_STATE_PATH_INVALID", "The managed state path has no directory.", null));
            }

            try
            {
                Directory.CreateDirectory(directory);
                // The directory is limited to owner read, write and execute before anything is
                // written into it.
                HardenDirectory(directory);

                // The temporary name is the target's name, dot-prefixed, plus a GUID: for
                // "state.json" it is ".state.json.<32 hex digits>.tmp". Keeping it in the same
                // directory keeps the move inside one directory, and the GUID keeps names from
                // colliding.
                var temporary = System.IO.Path.Combine(directory, $".{System.IO.Path.GetFileName(_path)}.{Guid.NewGuid():N}.tmp");
                try
                {
                    await File.WriteAllTextAsync(temporary, Serialize(state), cancellationToken);
                    // Permissions are set on the temporary before the move, so the final file is
                    // owner-only as soon as it appears under its real name. They are applied again
                    // to the destination afterwards.
                    HardenFile(temporary);
                    File.Move(temporary, _path, overwrite: true);
                    HardenFile(_path);
                    return Result.Success();
                }
                finally
                {
                    // After a successful move the temporary no longer exists. This only removes
                    // leftovers from a failed or cancelled write or move.
                    if (File.Exists(temporary))
                    {
                        File.Delete(temporary);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
            {
                return Result.Failure(Error.Create("MANAGED_STATE_WRITE_FAILED", "The Lumen managed state could not be stored securely.", exception.Message));
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<Result> PurgeAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // A missing file counts as success, so purging twice gives the same result.
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }

            return Result.Success();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Result.Failure(Error.Create(
                "MANAGED_STATE_PURGE_FAILED",
                "The local enrollment could not be removed.",
                exception.Message));
        }
        finally
        {
            _gate.Release();
        }
    }

    private static void HardenDirectory(string path)
    {
        // Unix file modes are not set on Windows, so the permissions there stay as the system
        // assigns them.
        if (OperatingSystem.IsWindows()) return;
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static void HardenFile(string path)
    {
        if (OperatingSystem.IsWindows()) return;
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}
