using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;
using Belrorex.Core.Application.Interfaces.Delivery;
using Belrorex.Core.Application.Services.Delivery;
using Belrorex.Loft.Ingestion;

namespace Belrorex.Loft.Sources.Sftp;

/// <summary>
/// <see cref="ISftpFileSystem"/> on SSH.NET. One SFTP session per instance, connected on first use.
/// </summary>
/// <remarks>
/// The server's host key is checked on every connect: against
/// <see cref="SftpSourceOptions.HostKeyFingerprint"/> when one is pinned, else against the key the
/// <see cref="IHostKeyStore"/> holds for the host; a key neither knows is accepted only when the
/// <see cref="IHostKeyTrustPolicy"/> says so, and is then stored. Fingerprints are SSH.NET's SHA-256
/// form (base64 without padding); a pinned value may carry the <c>SHA256:</c> prefix.
/// </remarks>
public sealed class SshNetSftpFileSystem : ISftpFileSystem
{
    private readonly SftpSourceOptions _options;
    private readonly IHostKeyStore _hostKeyStore;
    private readonly IHostKeyTrustPolicy _trustPolicy;
    private readonly SftpPrivateKeyPathValidator _keyPathValidator;
    private readonly ILogger<SshNetSftpFileSystem> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SftpClient? _client;
    private bool _disposed;

    public SshNetSftpFileSystem(
        SftpSourceOptions options,
        IHostKeyStore hostKeyStore,
        IHostKeyTrustPolicy trustPolicy,
        SftpPrivateKeyPathValidator keyPathValidator,
        ILogger<SshNetSftpFileSystem> logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _hostKeyStore = hostKeyStore ?? throw new ArgumentNullException(nameof(hostKeyStore));
        _trustPolicy = trustPolicy ?? throw new ArgumentNullException(nameof(trustPolicy));
        _keyPathValidator = keyPathValidator ?? throw new ArgumentNullException(nameof(keyPathValidator));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public async Task ConnectAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _gate.WaitAsync(ct);
        try
        {
            if (_client is { IsConnected: true })
                return;

            // A dropped session is replaced rather than reconnected.
            _client?.Dispose();
            _client = null;

            var client = new SftpClient(new ConnectionInfo(_options.Host, _options.Port, _options.Username, CreateAuthentication()));
            client.HostKeyReceived += OnHostKeyReceived;
            try
            {
                await client.ConnectAsync(ct);
            }
            catch
            {
                client.Dispose();
                throw;
            }

            _client = client;
            _logger.LogInformation("SFTP connected: {Host}:{Port} as {User}", _options.Host, _options.Port, _options.Username);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<SftpFileEntry> ListFilesAsync(string path, string glob, [EnumeratorCancellation] CancellationToken ct)
    {
        var client = await ConnectedClientAsync(ct);
        var pattern = GlobToRegex(glob);
        await foreach (var file in client.ListDirectoryAsync(path, ct))
        {
            if (!file.IsRegularFile || !pattern.IsMatch(file.Name))
                continue;

            yield return new SftpFileEntry(file.FullName, file.Name, new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero), file.Length);
        }
    }

    /// <inheritdoc />
    public async Task<string> ReadFileAsync(string path, CancellationToken ct)
    {
        var client = await ConnectedClientAsync(ct);
        using var buffer = new MemoryStream();
        await client.DownloadFileAsync(path, buffer, ct);
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <inheritdoc />
    public async Task MoveFileAsync(string from, string to, CancellationToken ct)
    {
        var client = await ConnectedClientAsync(ct);
        await client.RenameFileAsync(from, to, ct);
    }

    /// <inheritdoc />
    public async Task<bool> EnsureDirectoryAsync(string path, CancellationToken ct)
    {
        var client = await ConnectedClientAsync(ct);
        if (await client.ExistsAsync(path, ct))
            return true;

        try
        {
            await client.CreateDirectoryAsync(path, ct);
            return true;
        }
        catch (SshException ex)
        {
            _logger.LogWarning(ex, "SFTP directory {Path} could not be created", path);
            return false;
        }
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        if (_disposed)
            return ValueTask.CompletedTask;

        _disposed = true;
        if (_client is not null)
        {
            _client.HostKeyReceived -= OnHostKeyReceived;
            if (_client.IsConnected)
                _client.Disconnect();
            _client.Dispose();
            _client = null;
        }

        _gate.Dispose();
        return ValueTask.CompletedTask;
    }

    private async Task<SftpClient> ConnectedClientAsync(CancellationToken ct)
    {
        await ConnectAsync(ct);
        return _client ?? throw new InvalidOperationException("SFTP session is not connected");
    }

    private AuthenticationMethod CreateAuthentication()
    {
        if (string.IsNullOrWhiteSpace(_options.PrivateKeyPath))
            return new PasswordAuthenticationMethod(_options.Username, _options.Password ?? string.Empty);

        var keyPath = _keyPathValidator.Validate(_options.PrivateKeyPath);
        if (keyPath.IsFailure)
            throw new InvalidOperationException(keyPath.Error.Message);

        var keyFile = string.IsNullOrEmpty(_options.PrivateKeyPassphrase)
            ? new PrivateKeyFile(keyPath.Value)
            : new PrivateKeyFile(keyPath.Value, _options.PrivateKeyPassphrase);
        return new PrivateKeyAuthenticationMethod(_options.Username, keyFile);
    }

    private void OnHostKeyReceived(object? sender, HostKeyEventArgs e)
    {
        e.CanTrust = SftpHostKeyTrust.Trusts(
            _hostKeyStore, _trustPolicy, _options.Host, _options.Port, e.FingerPrintSHA256, _options.HostKeyFingerprint);
        if (!e.CanTrust)
        {
            _logger.LogError("SFTP host key of {Host}:{Port} ({Fingerprint}) is not trusted; connection refused",
                _options.Host, _options.Port, e.FingerPrintSHA256);
        }
    }

    private static Regex GlobToRegex(string glob)
    {
        var pattern = "^" + Regex.Escape(string.IsNullOrWhiteSpace(glob) ? "*" : glob)
            .Replace(@"\*", ".*")
            .Replace(@"\?", ".") + "$";
        return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
