/*
 * Collects message sources, either passed in directly or built from configuration definitions, and
 * runs each one's asynchronous message stream as a background task that publishes every received
 * message to the shared bus. RegisterFromConfiguration validates each definition, builds the
 * matching source and records an interface identity for it. StartAllAsync then gives every
 * registered source a tracker that holds counters, timestamps and that identity. An optional loop
 * started by StartHealthChecksAsync walks the trackers on a fixed interval and updates their
 * health fields, and GetSourceStatuses takes a snapshot of them. Only sources registered before
 * StartAllAsync get trackers; StopAllAsync cancels the streams and waits for them, and
 * DisposeAsync stops everything and then disposes every source.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Belrorex.Loft.Configuration;
using Belrorex.Loft.Sources.Mirth;
using Belrorex.Loft.Sources.Smb;
using Belrorex.Loft.Sources.Sftp;
using Belrorex.Core.Application.Services.Delivery;

namespace Belrorex.Loft.Ingestion;

/// <summary>
/// Registry of message sources. Starts all registered sources and pipes their messages to the bus.
/// Tracks per-source status timestamps for fail-alert monitoring.
/// </summary>
public sealed class MessageSourceRegistry : IMessageSourceRegistry, IAsyncDisposable
{
    /// <summary>
    /// Kept in registration order; StartAllAsync walks this list in that order, so the tracker key
    /// suffixes follow it.
    /// </summary>
    private readonly List<IMessageSource> _sources = [];
    /// <summary>
    /// Keyed by source type plus the tracker count at insertion, e.g. "mllp_0" and "http_1". It is
    /// concurrent because the health loop and GetSourceStatuses read it from other threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, SourceTracker> _trackers = new();
    // Interface identity per registered source, resolved in RegisterFromConfiguration and carried
    // into the SourceTracker in StartAllAsync.
    private readonly Dictionary<IMessageSource, (string InterfaceId, string Name, bool Prefix)> _identity = [];
    private readonly IMessageBus _bus;
    private readonly ILogger<MessageSourceRegistry> _logger;
    /// <summary>
    /// Optional; when it is null, every created source gets a NullLogger instead.
    /// </summary>
    private readonly ILoggerFactory? _loggerFactory;
    /// <summary>
    /// Linked to the token given to StartAllAsync, so cancelling it ends every source stream. It is
    /// null before the first start and after StopAllAsync.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The background health loop; StopAllAsync adds it to the set of tasks it waits on.
    /// </summary>
    private Task? _healthCheckTask;
    /// <summary>
    /// A separate linked source, so the health loop can be started and cancelled apart from the
    /// streams.
    /// </summary>
    private CancellationTokenSource? _healthCts;
    /// <summary>
    /// Set once by DisposeAsync; after that, Register, RegisterFromConfiguration and StartAllAsync
    /// throw ObjectDisposedException.
    /// </summary>
    private bool _disposed;

    /// <summary>Tracks runtime state for a single source.</summary>
    private sealed class SourceTracker
    {
        public SourceTracker(string sourceType) => SourceType = sourceType;
        public string SourceType { get; }
        // Interface identity, set from the registration-time definition.
        public string? Name;
        public string? InterfaceId;
        /// <summary>
        /// Volatile because RunSourceAsync writes it from the source's task, while
        /// GetSourceStatuses and StopAllAsync read it on other threads.
        /// </summary>
        public volatile bool IsRunning;
        /// <summary>
        /// Changed only through Interlocked.Increment and read through Interlocked.Read, so the
        /// 64-bit count stays consistent across threads.
        /// </summary>
        public long MessagesReceived;
        /// <summary>
        /// Counts both failed publishes of single messages and a stream failure that ends the
        /// source; it uses the same Interlocked access as MessagesReceived.
        /// </summary>
        public long ErrorCount;
        /// <summary>
        /// UTC time of the last successful publish; null until one succeeds.
        /// </summary>
        public DateTimeOffset? LastMessageAt;
        public Task? Task;

        // Health state populated by the health-check loop.
        public IMessageSource? Source;
        /// <summary>
        /// Stays null until a health check completes, and for good on sources that do not implement
        /// IHealthCheckable.
        /// </summary>
        public bool? IsHealthy;
        /// <summary>
        /// A passing check resets it to zero; a failing or throwing check raises it.
        /// </summary>
        public int ConsecutiveFailures;
        public bool ShouldAlert;
        // Set when a Mirth source fans out per channel, so its InterfaceId is a prefix.
        public bool InterfaceIdIsPrefix;
    }

    /// <summary>
    /// Bus and logger are required; the logger factory is optional and only supplies the per-source
    /// loggers.
    /// </summary>
    public MessageSourceRegistry(
        IMessageBus bus,
        ILogger<MessageSourceRegistry> logger,
        ILoggerFactory? loggerFactory = null)
    {
        _bus = bus ?? throw new ArgumentNullException(nameof(bus));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _loggerFactory = loggerFactory;
    }

    /// <inheritdoc />
    public void Register(IMessageSource source)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // There is no duplicate check, so adding the same instance twice gives it two trackers and
        // two concurrent streams.
        _sources.Add(source);
        _logger.LogInformation("Registered message source: {SourceType}", source.SourceType);
    }

    /// <summary>
    /// Batch-register multiple sources from configuration. Invalid source definitions are skipped with warnings.
    /// </summary>
    public void RegisterFromConfiguration(LoftSourceConfiguration config)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        foreach (var def in config.Sources)
        {
            // Only definitions whose Validate returns no errors reach the factory below, which
            // reads fields such as def.Port!.Value and def.Table! without null checks.
            var errors = def.Validate();
            if (errors.Count > 0)
            {
                // The errors are joined with "; " into one warning and the loop moves on, so one
                // bad definition does not block the rest.
                _logger.LogWarning("Skipping invalid source '{Name}': {Errors}", def.Name, string.Join("; ", errors));
                continue;
            }

            // Null for an unrecognised Type; such a definition is logged in the factory and is
            // neither registered nor given an identity.
            var source = CreateSourceFromDefinition(def);
            if (source is not null)
            {
                Register(source);
                // Identity is keyed by the source instance so StartAllAsync can find it. Sources
                // added through Register alone have no entry, and their trackers keep a null Name
                // and InterfaceId.
                var id = ResolveInterfaceId(def);
                // The prefix flag is true only for a mirth_api definition with a non-empty include
                // or exclude list, the same test that selects filtered mode in
                // CreateMirthApiSource.
                _identity[source] = (id, def.Name, FansOutPerChannel(def));
            }
        }
    }

    // Stable interface identity: explicit InterfaceId wins, else derive a stable
    // per-type key from the source Name.
    internal static string ResolveInterfaceId(SourceDefinition def)
    {
        // Example: an InterfaceId of "adt-in" is returned unchanged, whatever the Type.
        if (def.InterfaceId.Length > 0)
            return def.InterfaceId;
        // Example: Type "mllp" with Name "lab" and an empty InterfaceId gives "mllp-lab"; both
        // "database" and "database_poll" map to "db".
        var prefix = def.Type switch
        {
            "file_watcher" => "fw",
            "http" => "http",
            "database" or "database_poll" => "db",
            "folder_triad" => "triad",
            "mllp" => "mllp",
            "tcp_direct" => "tcp-direct",
            "mirth_api" => "mirth",
            "smb_share" => "smb",
            "sftp" => "sftp",
            _ => null,
        };
        // An unrecognised Type yields an empty string, which StartAllAsync later stores as a null
        // InterfaceId.
        return prefix is null ? string.Empty : prefix + "-" + def.Name;
    }

    // A Mirth source with a channel include or exclude filter fans out per channel.
    internal static bool FansOutPerChannel(SourceDefinition def)
        => def.Type == "mirth_api" && (def.ChannelInclude?.Count > 0 || def.ChannelExclude?.Count > 0);

    /// <summary>
    /// Every option set receives ResolveInterfaceId(def), so each source carries the same identity
    /// the registry records for it.
    /// </summary>
    private IMessageSource? CreateSourceFromDefinition(SourceDefinition def)
    {
        // Defaults fill unset fields: http allows 100 concurrent, mllp 50 connections, tcp_direct
        // falls back from MaxConnections to MaxConcurrent to 10, with a 16 MiB (16,777,216 byte)
        // frame limit, and database uses batch size 50. Any database provider other than
        // "postgresql" or "postgres" (case-insensitive), null included, becomes SqlServer. An
        // unsupported tcp_direct framing throws InvalidOperationException, which escapes
        // RegisterFromConfiguration and stops registration of later definitions. SFTP gets a null
        // PollInterval when none is set, whereas SMB always calls GetPollInterval.
        return def.Type switch
        {
            "file_watcher" => new FileWatcherSource(
                new FileWatcherSourceOptions(def.Path, ResolveInterfaceId(def), def.Filter ?? "*.hl7"),
                _loggerFactory?.CreateLogger<FileWatcherSource>() ?? NullLogger<FileWatcherSource>.Instance),

            "http" => new HttpListenerSource(
                new HttpListenerOptions(
                    Port: def.Port!.Value,
                    InterfaceId: ResolveInterfaceId(def),
                    TlsCertificatePath: def.TlsCert,
                    Username: def.Auth?.Username ?? def.Username,
                    Password: def.Auth?.Password ?? def.Password,
                    MaxConcurrent: def.MaxConcurrent ?? 100),
                _loggerFactory?.CreateLogger<HttpListenerSource>() ?? NullLogger<HttpListenerSource>.Instance),

            "database" or "database_poll" => new DatabasePollSource(
                new DatabasePollSourceOptions
                {
                    ConnectionString = def.ConnectionString!,
                    Provider = string.Equals(def.Provider, "postgresql", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(def.Provider, "postgres", StringComparison.OrdinalIgnoreCase)
                        ? DatabaseProvider.PostgreSql
                        : DatabaseProvider.SqlServer,
                    Table = def.Table!,
                    ContentColumn = def.ContentColumn!,
                    InterfaceId = ResolveInterfaceId(def),
                    StatusColumn = def.StatusColumn,
                    ProcessedValue = def.ProcessedValue ?? "PROCESSED",
                    PollInterval = def.GetPollInterval(),
                    BatchSize = def.BatchSize ?? 50
                },
                _loggerFactory?.CreateLogger<DatabasePollSource>() ?? NullLogger<DatabasePollSource>.Instance),

            "folder_triad" => new FolderTriadSource(
                new FolderTriadOptions(
                    ResolveInterfaceId(def),
                    def.Inbound, def.Processing, def.Error, def.Archive,
                    def.FileFilter ?? "*.*"),
                _loggerFactory?.CreateLogger<FolderTriadSource>() ?? NullLogger<FolderTriadSource>.Instance),

            "mllp" => new MllpListenerSource(
                new MllpListenerOptions(def.Port!.Value, def.MaxConnections ?? 50, ResolveInterfaceId(def), def.TlsCert),
                _loggerFactory?.CreateLogger<MllpListenerSource>() ?? NullLogger<MllpListenerSource>.Instance),

            "tcp_direct" => new TcpDirectSource(
                new TcpDirectSourceOptions(
                    Port: def.Port!.Value,
                    Framing: def.Framing switch
                    {
                        "mllp" => TcpFramingMode.Mllp,
                        "length_prefix" => TcpFramingMode.LengthPrefix,
                        "line_delimited" => TcpFramingMode.LineDelimited,
                        _ => throw new InvalidOperationException($"Unsupported tcp_direct framing '{def.Framing}'; validation should have rejected this")
                    },
                    InterfaceId: ResolveInterfaceId(def),
                    MaxConcurrentConnections: def.MaxConnections ?? def.MaxConcurrent ?? 10,
                    PreSharedKey: def.PreSharedKey,
                    MaxFrameBytes: def.MaxFrameBytes ?? 16 * 1024 * 1024),
                _loggerFactory?.CreateLogger<TcpDirectSource>() ?? NullLogger<TcpDirectSource>.Instance,
                _loggerFactory),

            "mirth_api" => CreateMirthApiSource(def),

            // SMB share. Composes SmbLibraryFileSystem with SmbShareSource.
            "smb_share" => new SmbShareSource(
                new SmbShareSourceOptions(
                    SharePath: def.SharePath!,
                    Username: def.Username!,
                    Password: def.Password!,
                    InterfaceId: ResolveInterfaceId(def),
                    Domain: def.SmbDomain,
                    FileGlob: def.FileFilter ?? "*.hl7",
                    ProcessedSubdir: string.IsNullOrWhiteSpace(def.ProcessedSubdir) ? ".processed" : def.ProcessedSubdir!,
                    MaxFilesPerCycle: def.MaxFilesPerCycle ?? 50,
                    PollInterval: def.GetPollInterval()),
                new SmbLibraryFileSystem(
                    new SmbShareSourceOptions(
                        SharePath: def.SharePath!,
                        Username: def.Username!,
                        Password: def.Password!,
                        InterfaceId: ResolveInterfaceId(def),
                        Domain: def.SmbDomain,
                        FileGlob: def.FileFilter ?? "*.hl7",
                        ProcessedSubdir: string.IsNullOrWhiteSpace(def.ProcessedSubdir) ? ".processed" : def.ProcessedSubdir!,
                        MaxFilesPerCycle: def.MaxFilesPerCycle ?? 50,
                        PollInterval: def.GetPollInterval()),
                    _loggerFactory?.CreateLogger<SmbLibraryFileSystem>() ?? NullLogger<SmbLibraryFileSystem>.Instance),
                _loggerFactory?.CreateLogger<SmbShareSource>() ?? NullLogger<SmbShareSource>.Instance),

            // SFTP. Composes SshNetSftpFileSystem with SftpSource.
            "sftp" => new SftpSource(
                new SftpSourceOptions(
                    Host: def.Host!,
                    RemotePath: def.RemotePath!,
                    Username: def.Username!,
                    InterfaceId: ResolveInterfaceId(def),
                    Port: def.SftpPort ?? 22,
                    Password: def.Password,
                    PrivateKeyPath: def.PrivateKeyPath,
                    PrivateKeyPassphrase: def.PrivateKeyPassphrase,
                    HostKeyFingerprint: def.HostKeyFingerprint,
                    FileGlob: def.FileFilter ?? "*.hl7",
                    ProcessedSubdir: string.IsNullOrWhiteSpace(def.ProcessedSubdir) ? ".processed" : def.ProcessedSubdir!,
                    MaxFilesPerCycle: def.MaxFilesPerCycle ?? 50,
                    PollInterval: string.IsNullOrWhiteSpace(def.PollInterval) ? null : def.GetPollInterval()),
                new SshNetSftpFileSystem(
                    new SftpSourceOptions(
                        Host: def.Host!,
                        RemotePath: def.RemotePath!,
                        Username: def.Username!,
                        InterfaceId: ResolveInterfaceId(def),
                        Port: def.SftpPort ?? 22,
                        Password: def.Password,
                        PrivateKeyPath: def.PrivateKeyPath,
                        PrivateKeyPassphrase: def.PrivateKeyPassphrase,
                        HostKeyFingerprint: def.HostKeyFingerprint,
                        FileGlob: def.FileFilter ?? "*.hl7",
                        ProcessedSubdir: string.IsNullOrWhiteSpace(def.ProcessedSubdir) ? ".processed" : def.ProcessedSubdir!,
                        MaxFilesPerCycle: def.MaxFilesPerCycle ?? 50,
                        PollInterval: string.IsNullOrWhiteSpace(def.PollInterval) ? null : def.GetPollInterval()),
                    new FileHostKeyStore(storagePath: null),
                    new RejectUnknownHostKeyPolicy(),
                    new SftpPrivateKeyPathValidator(),
                    _loggerFactory?.CreateLogger<SshNetSftpFileSystem>() ?? NullLogger<SshNetSftpFileSystem>.Instance),
                _loggerFactory?.CreateLogger<SftpSource>() ?? NullLogger<SftpSource>.Instance),

            _ => LogUnknownSourceType(def)
        };
    }

    /// <summary>
    /// Filtered mode applies when the include or exclude list is non-empty. ChannelId is then
    /// dropped, and a MirthChannelFilter plus a discovery REST client are supplied. Otherwise
    /// ChannelId passes through and the client is null.
    /// </summary>
    private MirthApiSource CreateMirthApiSource(SourceDefinition def)
    {
        // With a channel filter the source works per channel and needs no single ChannelId.
        var hasChannelFilter = def.ChannelInclude?.Count > 0 || def.ChannelExclude?.Count > 0;
        var channelFilter = hasChannelFilter
            ? MirthChannelFilter.From(def.ChannelInclude, def.ChannelExclude)
            : null;
        var options = new MirthApiSourceOptions
        {
            BaseUrl = def.BaseUrl!,
            ChannelId = hasChannelFilter ? null : def.ChannelId,
            ChannelFilter = channelFilter,
            InterfaceId = ResolveInterfaceId(def),
            PollInterval = def.GetPollInterval(),
            DiscoveryInterval = def.GetDiscoveryInterval(),
            Username = def.Username,
            Password = def.Password,
            ApiKey = def.ApiKey
        };
        // A REST client for channel discovery is only built when there is a channel filter.
        IMirthClient? mirthClient = null;
        if (hasChannelFilter)
        {
            var mirthClientLogger = _loggerFactory?.CreateLogger<Belrorex.Loft.Sources.Mirth.MirthRestClient>()
                ?? NullLogger<Belrorex.Loft.Sources.Mirth.MirthRestClient>.Instance;
            // Basic auth uses the definition's username, with an empty password when none is
            // given; without a username it falls back to a fixed pair.
            var mirthClientAuth = !string.IsNullOrEmpty(def.Username)
                ? new Belrorex.Loft.Sources.Mirth.MirthAuth.Basic(def.Username, def.Password ?? string.Empty)
                : new Belrorex.Loft.Sources.Mirth.MirthAuth.Basic("admin", "admin");
            // The discovery client gets its own HttpClient, separate from the connector client
            // built below; both follow the same VerifyTls value, which defaults to true.
            mirthClient = new Belrorex.Loft.Sources.Mirth.MirthRestClient(
                CreateMirthHttpClient(def.VerifyTls ?? true),
                new Belrorex.Loft.Sources.Mirth.MirthClientOptions { BaseUrl = def.BaseUrl!, Auth = mirthClientAuth },
                mirthClientLogger);
        }

        // VerifyTls is wired into the connector HttpClient so a self-signed install can be reached.
        var client = CreateMirthHttpClient(def.VerifyTls ?? true);
        // In single-channel mode mirthClient is still null here.
        return new MirthApiSource(
            options,
            client,
            mirthClient,
            _loggerFactory?.CreateLogger<MirthApiSource>() ?? NullLogger<MirthApiSource>.Instance);
    }

    // Builds the connector HttpClient, honouring the definition's verify_tls setting.
    internal static HttpClient CreateMirthHttpClient(bool verifyTls)
    {
        // With verification on, the default handler's certificate validation applies.
        if (verifyTls)
            return new HttpClient();

        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
        };
        // With verification off, the handler accepts any server certificate the Mirth endpoint
        // presents.
        return new HttpClient(handler);
    }

    /// <summary>
    /// Keeps the default arm of the switch expression a single expression. It logs the type and
    /// name, and the null return makes RegisterFromConfiguration skip the definition.
    /// </summary>
    private IMessageSource? LogUnknownSourceType(SourceDefinition def)
    {
        _logger.LogWarning("Unknown source type '{Type}' for '{Name}'", def.Type, def.Name);
        return null;
    }

    /// <inheritdoc />
    public Task StartAllAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Linked so that cancelling either the caller's token or _cts through StopAllAsync stops
        // every stream.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        foreach (var source in _sources)
        {
            var tracker = new SourceTracker(source.SourceType);
            // The suffix is the count before insertion, which keeps keys unique within one start;
            // e.g. two mllp sources become "mllp_0" and "mllp_1".
            var key = $"{source.SourceType}_{_trackers.Count}";
            // Carry the registration-time interface identity into the tracker.
            if (_identity.TryGetValue(source, out var id))
            {
                // Blank identity strings become null, so status readers see an absent value rather
                // than empty text.
                tracker.InterfaceId = string.IsNullOrWhiteSpace(id.InterfaceId) ? null : id.InterfaceId;
                tracker.Name = string.IsNullOrWhiteSpace(id.Name) ? null : id.Name;
                tracker.InterfaceIdIsPrefix = id.Prefix;
            }
            // Stored before the task starts, so status and health reads can already see this
            // source.
            _trackers[key] = tracker;

            // Give the health checks a hook into the source.
            tracker.Source = source;

            // Not awaited, so the stream keeps running in the background and the task is kept for
            // StopAllAsync.
            tracker.Task = RunSourceAsync(source, tracker, _cts.Token);
        }

        _logger.LogInformation("Started {Count} message source(s)", _sources.Count);
        // Returns a task that is already complete; the work carries on in the tracker tasks.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Start a background loop that polls each source for health when it implements IHealthCheckable.
    /// Populates IsHealthy / ConsecutiveFailures / ShouldAlert on each registered SourceTracker and
    /// flags an alert after the configured failure threshold.
    /// </summary>
    public Task StartHealthChecksAsync(CancellationToken ct, TimeSpan? interval = null, int maxFailures = 5)
    {
        // With the defaults (30 seconds, 5 failures), a source that fails every check is flagged
        // on the fifth pass, about 150 seconds after the loop starts.
        var checkInterval = interval ?? TimeSpan.FromSeconds(30);
        _healthCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _healthCts.Token;
        // Each pass waits first and checks second, so the first check runs one full interval after
        // the start.
        _healthCheckTask = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Cancellation during the wait ends the loop normally rather than faulting the
                    // task.
                    await Task.Delay(checkInterval, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // A ConcurrentDictionary may be enumerated while it changes. Sources are checked
                // one after another, so a slow check delays those after it.
                foreach (var (_, tracker) in _trackers)
                {
                    // Sources without IHealthCheckable are skipped and keep IsHealthy null.
                    if (tracker.Source is not IHealthCheckable hc) continue;
                    try
                    {
                        var ok = await hc.CheckHealthAsync(token);
                        tracker.IsHealthy = ok;
                        if (ok)
                        {
                            // Recovery is logged only when there was a run of failures to end.
                            if (tracker.ConsecutiveFailures > 0)
                            {
                                _logger.LogInformation(
                                    "Source {SourceType} recovered after {Count} consecutive health check failure(s)",
                                    tracker.SourceType, tracker.ConsecutiveFailures);
                            }
                            tracker.ConsecutiveFailures = 0;
                        }
                        else
                        {
                            tracker.ConsecutiveFailures++;
                            _logger.LogWarning(
                                "Source {SourceType} health check failed ({Count} consecutive)",
                                tracker.SourceType, tracker.ConsecutiveFailures);
                            // Uses >=, so once the threshold is reached ShouldAlert is set and an
                            // error is logged again on every further failing pass.
                            if (tracker.ConsecutiveFailures >= maxFailures)
                            {
                                _logger.LogError(
                                    "Source {SourceType} exceeded {Max} consecutive health check failures — alerting",
                                    tracker.SourceType, maxFailures);
                                tracker.ShouldAlert = true;
                            }
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                    catch (Exception ex)
                    {
                        // A thrown check counts as a failure and marks the source unhealthy. A
                        // cancellation caused by the loop's own token ends the pass instead.
                        tracker.ConsecutiveFailures++;
                        tracker.IsHealthy = false;
                        _logger.LogError(ex, "Health check threw for {SourceType}", tracker.SourceType);
                    }
                }
            }
        }, token);
        // Returns at once; the loop runs in _healthCheckTask.
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task StopAllAsync()
    {
        // The health loop is cancelled first, so it stops probing sources that are being shut
        // down.
        if (_healthCts is not null)
            await _healthCts.CancelAsync();

        if (_cts is not null)
        {
            // Cancelling the linked source ends each RunSourceAsync through its cancellation
            // handler.
            await _cts.CancelAsync();

            // Wait for all source tasks to complete
            var tasks = _trackers.Values
                .Select(t => t.Task)
                .Where(t => t is not null)
                .Cast<Task>()
                .ToList();

            // The health task joins the same bounded wait as the streams.
            if (_healthCheckTask is not null)
                tasks.Add(_healthCheckTask);

            try
            {
                // WaitAsync limits the whole wait to 10 seconds; tasks still running after that
                // are left running, and only a warning is logged.
                await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(10));
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("Timed out waiting for sources to stop");
            }
            catch (OperationCanceledException)
            {
                // Expected on shutdown — tasks were cancelled, not a real failure.
            }

            // Disposed and cleared, so a later StartAllAsync creates a fresh source and a repeated
            // stop skips this block.
            _cts.Dispose();
            _cts = null;
        }

        // Cleared even when StartAllAsync never ran, so a stop after only StartHealthChecksAsync
        // still releases the health token source.
        _healthCts?.Dispose();
        _healthCts = null;

        // Forces every tracker to not running, including one whose task outlived the timeout.
        foreach (var tracker in _trackers.Values)
            tracker.IsRunning = false;

        _logger.LogInformation("All message sources stopped");
    }

    /// <inheritdoc />
    public IReadOnlyList<MessageSourceStatus> GetSourceStatuses()
    {
        // Builds a new list on each call. Trackers exist only after StartAllAsync and are kept
        // after StopAllAsync, so stopped sources still report their final counts, and the list is
        // empty before the first start.
        return _trackers.Values.Select(t => new MessageSourceStatus(
            t.SourceType,
            t.IsRunning,
            Interlocked.Read(ref t.MessagesReceived),
            Interlocked.Read(ref t.ErrorCount),
            t.LastMessageAt,
            t.IsHealthy,
            t.ConsecutiveFailures,
            // Identity from registration; null when none was registered.
            t.Name,
            t.InterfaceId,
            t.InterfaceIdIsPrefix)).ToList().AsReadOnly();
    }

    /// <summary>
    /// Runs a single source's message stream, publishing each message to the bus.
    /// </summary>
    private async Task RunSourceAsync(IMessageSource source, SourceTracker tracker, CancellationToken ct)
    {
        // Set before the first await, so it is already true when StartAllAsync receives the task.
        tracker.IsRunning = true;
        _logger.LogInformation("Source {SourceType} streaming started", source.SourceType);

        try
        {
            // Messages are published one at a time, and the next one is pulled from the source
            // only after the bus has accepted the current one.
            await foreach (var message in source.StreamMessagesAsync(ct))
            {
                try
                {
                    // The counter and timestamp move only after a successful publish.
                    await _bus.PublishAsync(message, ct);
                    Interlocked.Increment(ref tracker.MessagesReceived);
                    tracker.LastMessageAt = DateTimeOffset.UtcNow;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // A cancellation from the shutdown token leaves the loop quietly. Any other
                    // cancellation reaches the general handler below and counts as an error.
                    break;
                }
                catch (Exception ex)
                {
                    // A failed publish is counted and logged, and streaming goes on with the next
                    // message; the failed message is not retried here.
                    Interlocked.Increment(ref tracker.ErrorCount);
                    _logger.LogError(ex, "Error publishing message from {SourceType}", source.SourceType);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Normal shutdown
        }
        catch (Exception ex)
        {
            // An exception from the stream itself ends this source; nothing in the registry
            // restarts it.
            Interlocked.Increment(ref tracker.ErrorCount);
            _logger.LogError(ex, "Source {SourceType} failed unexpectedly", source.SourceType);
        }
        finally
        {
            // Runs on every exit path, so IsRunning turns false even after a failure.
            tracker.IsRunning = false;
            _logger.LogInformation("Source {SourceType} streaming stopped", source.SourceType);
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The flag is set before any await, so a later DisposeAsync call returns at once.
        if (_disposed) return;
        _disposed = true;

        // Streams are cancelled and awaited, up to the stop timeout, before their sources are
        // disposed.
        await StopAllAsync();

        foreach (var source in _sources)
        {
            try
            {
                // Each disposal is handled on its own: a failing source logs a warning, and the
                // remaining ones are still disposed.
                await source.DisposeAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error disposing source {SourceType}", source.SourceType);
            }
        }
    }
}
