/*
 * Keeps a case-insensitive in-memory map of monitored interfaces and mirrors it to a JSON registry
 * file. The map is loaded once, on first use, from that file, then topped up with sources from the
 * service host configs, and, if still empty, with one interface rebuilt from persisted metrics and
 * alerts. Every change takes the single-slot gate, edits the map and rewrites the whole registry
 * before releasing. Reads copy entries under the gate, then outside it join them with store-wide
 * metrics and 24-hour alert counts. Each public method reaches EnsureLoadedAsync first, directly
 * or through a helper.
 */
using System.Text.Json;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services.ServiceHost;
using Belrorex.Loft.Configuration;
using Belrorex.Loft.Metrics;

namespace Belrorex.Bridge.Services;

/// <summary>
/// Owns Loft's user-visible integration objects behind the existing bridge API.
/// Configuration-defined source systems seed the list, and user-created
/// interfaces are persisted in a small local registry.
/// </summary>
public sealed class LoftInterfaceManager : ILoftInterfaceManager
{
    private readonly ILoftMetricsStore _metricsStore;
    private readonly IReadOnlyList<ServiceHostConfig> _serviceConfigs;
    private readonly ILogger<LoftInterfaceManager> _logger;
    private readonly string _registryPath;
    /// <summary>
    /// Entries are edited in place by UpdateAsync and SetStatusAsync, so readers work on copies
    /// taken under the gate.
    /// </summary>
    private readonly Dictionary<string, MonitoredInterface> _interfaces = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A one-permit semaphore guards both the map and the registry file. It is not reentrant, so
    /// methods release it before calling GetAsync, which takes it again.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only after loading and seeding. It is read without the gate as a fast path and checked
    /// again once the gate is held.
    /// </summary>
    private bool _loaded;

    public LoftInterfaceManager(
        ILoftMetricsStore metricsStore,
        IEnumerable<ServiceHostConfig> serviceConfigs,
        IConfiguration configuration,
        ILogger<LoftInterfaceManager> logger)
    {
        _metricsStore = metricsStore;
        _serviceConfigs = serviceConfigs.ToList();
        _logger = logger;
        // The configuration key overrides the default path under the user profile folder.
        _registryPath = configuration["Loft:InterfaceRegistryPath"]
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".belrorex", "loft", "interfaces.json");
    }

    public async Task<InterfaceResponse> CreateAsync(CreateInterfaceRequest request)
    {
        await EnsureLoadedAsync();

        var entry = new MonitoredInterface
        {
            Id = Guid.NewGuid().ToString("N")[..12],
            Name = request.Name,
            DirectoryPath = request.DirectoryPath,
            ProfileName = request.ProfileName,
            FilePattern = request.FilePattern,
            Status = "stopped",
            CreatedAt = DateTime.UtcNow,
            SourceKind = request.SourceKind ?? "file_watcher",
            SourceSystem = request.SourceSystem,
            SourceType = request.SourceType,
            SourceSubtype = request.SourceSubtype,
            ChannelName = request.ChannelName,
            ChannelType = request.ChannelType,
            Transport = request.Transport ?? "File watch",
            Standard = request.Standard,
            MessageFamilies = request.MessageFamilies,
            Destination = request.Destination,
            DestinationType = request.DestinationType,
            LatestMessageType = request.LatestMessageType,
            StateBasis = "configured"
        };

        await _gate.WaitAsync();
        try
        {
            _interfaces[entry.Id] = entry;
            // The registry is saved while the gate is still held, so the file follows the map. If
            // the save throws, the entry stays in memory and the exception reaches the caller.
            await SaveLockedAsync();
        }
        finally
        {
            _gate.Release();
        }

        _logger.LogInformation("Created persistent interface {Id} watching {Path}", entry.Id, entry.DirectoryPath);
        // The response is rebuilt through GetAsync after release, so it carries the same alert
        // count and metrics logic as a list call.
        return (await GetAsync(entry.Id))!;
    }

    public async Task<InterfaceResponse?> GetAsync(string id)
    {
        var responses = await BuildResponsesAsync();
        // Every lookup builds the full list, including the store calls for metrics and alerts.
        return responses.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<IReadOnlyList<InterfaceResponse>> ListAsync()
    {
        return await BuildResponsesAsync();
    }

    /// <summary>
    /// Only non-null request fields change the entry, and Enabled maps to "active" or "stopped". An
    /// unknown id saves nothing and returns null.
    /// </summary>
    public async Task<InterfaceResponse?> UpdateAsync(string id, UpdateInterfaceRequest request)
    {
        await EnsureLoadedAsync();
        var found = false;

        await _gate.WaitAsync();
        try
        {
            if (_interfaces.TryGetValue(id, out var entry))
            {
                found = true;
                if (request.Name != null) entry.Name = request.Name;
                if (request.ProfileName != null) entry.ProfileName = request.ProfileName;
                if (request.FilePattern != null) entry.FilePattern = request.FilePattern;
                if (request.Enabled != null) entry.Status = request.Enabled.Value ? "active" : "stopped";
                await SaveLockedAsync();
            }
        }
        finally
        {
            _gate.Release();
        }

        return found ? await GetAsync(id) : null;
    }

    public async Task<bool> DeleteAsync(string id)
    {
        await EnsureLoadedAsync();
        var removed = false;

        await _gate.WaitAsync();
        try
        {
            // Removal ignores case. A deleted entry that came from configuration is added again on
            // the next load by AddConfiguredSourcesLocked, because its id is missing from the map.
            removed = _interfaces.Remove(id);
            if (removed) await SaveLockedAsync();
        }
        finally
        {
            _gate.Release();
        }

        if (removed)
            _logger.LogInformation("Deleted persistent interface {Id}", id);
        return removed;
    }

    public Task<bool> StartMonitoringAsync(string id) => SetStatusAsync(id, "active");

    public Task<bool> StopMonitoringAsync(string id) => SetStatusAsync(id, "stopped");

    /// <summary>
    /// Returns false for an unknown id. Otherwise the new status is persisted before the gate is
    /// released.
    /// </summary>
    private async Task<bool> SetStatusAsync(string id, string status)
    {
        await EnsureLoadedAsync();
        await _gate.WaitAsync();
        try
        {
            if (!_interfaces.TryGetValue(id, out var entry))
                return false;

            entry.Status = status;
            await SaveLockedAsync();
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<IReadOnlyList<InterfaceResponse>> BuildResponsesAsync()
    {
        await EnsureLoadedAsync();

        await _gate.WaitAsync();
        List<MonitoredInterface> snapshot;
        try
        {
            // Entries are ordered by CreatedAt and copied. The store calls below then run outside
            // the gate, and later in-place edits cannot alter this snapshot.
            snapshot = _interfaces.Values.OrderBy(i => i.CreatedAt).Select(i => i.Copy()).ToList();
        }
        finally
        {
            _gate.Release();
        }

        var metrics = await _metricsStore.GetMetricsAsync();
        var recentAlerts = await _metricsStore.GetRecentAlertsAsync(TimeSpan.FromHours(24));
        // Counts alerts of the last 24 hours per interface id, skipping blank ids. For example,
        // alerts tagged "A", "a" and "B" give {A: 2, B: 1}.
        var evidenceInterfaces = recentAlerts
            .Where(a => !string.IsNullOrWhiteSpace(a.InterfaceId))
            .GroupBy(a => a.InterfaceId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        // Only when exactly one interface has recent alerts is it taken as the owner of the global
        // metrics. With zero or two or more, this stays null.
        var soleObservedInterface = evidenceInterfaces.Count == 1
            ? evidenceInterfaces.Keys.Single()
            : null;

        return snapshot.Select(entry =>
        {
            // The metrics are store-wide totals, not per interface. They are attached only to
            // recovered evidence entries or to the sole alerting interface. Every other entry gets
            // null Metrics.
            var isConfiguredEvidenceSource = string.Equals(entry.StateBasis, "recorded-evidence", StringComparison.Ordinal)
                || string.Equals(entry.Id, soleObservedInterface, StringComparison.OrdinalIgnoreCase);

            // A missing key leaves the count at 0.
            evidenceInterfaces.TryGetValue(entry.Id, out var recentAlertCount);

            return new InterfaceResponse
            {
                Id = entry.Id,
                Name = entry.Name,
                DirectoryPath = entry.DirectoryPath,
                Status = entry.Status,
                ProfileName = entry.ProfileName,
                FilePattern = entry.FilePattern,
                CreatedAt = entry.CreatedAt,
                SourceKind = entry.SourceKind,
                SourceSystem = entry.SourceSystem,
                SourceType = entry.SourceType,
                SourceSubtype = entry.SourceSubtype,
                ChannelName = entry.ChannelName,
                ChannelType = entry.ChannelType,
                Transport = entry.Transport,
                Standard = entry.Standard,
                MessageFamilies = entry.MessageFamilies,
                Destination = entry.Destination,
                DestinationType = entry.DestinationType,
                LatestMessageType = entry.LatestMessageType,
                StateBasis = entry.StateBasis,
                RecentAlertCount = recentAlertCount,
                Metrics = isConfiguredEvidenceSource
                    ? new InterfaceMetricsSnapshot
                    {
                        TotalMessagesProcessed = metrics.TotalMessagesProcessed,
                        TotalErrors = metrics.TotalErrors,
                        TotalSuccesses = metrics.TotalSuccesses,
                        ErrorRate = metrics.ErrorRate,
                        LastMessageAt = metrics.LastMessageAt,
                        Window = "persisted lifetime"
                    }
                    : null
            };
        }).ToList();
    }

    private async Task EnsureLoadedAsync()
    {
        if (_loaded) return;

        await _gate.WaitAsync();
        try
        {
            if (_loaded) return;

            // A missing file starts the map empty. Invalid JSON is logged and its entries are
            // skipped. Other I/O errors propagate and leave _loaded false, so the load is retried.
            if (File.Exists(_registryPath))
            {
                try
                {
                    await using var stream = File.OpenRead(_registryPath);
                    // A JSON null literal yields an empty list.
                    var entries = await JsonSerializer.DeserializeAsync<List<MonitoredInterface>>(stream)
                        ?? [];
                    // Later duplicates in the file overwrite earlier ones, and ids are compared
                    // without regard to case.
                    foreach (var entry in entries)
                        _interfaces[entry.Id] = entry;
                }
                catch (JsonException ex)
                {
                    _logger.LogError(ex, "Loft interface registry is invalid JSON at {Path}", _registryPath);
                }
            }

            // Configured sources come after the file entries, so an entry already persisted under
            // the same id keeps its stored values.
            AddConfiguredSourcesLocked();
            // Evidence recovery runs only when the file and the configuration together produced
            // nothing.
            if (_interfaces.Count == 0)
            {
                await AddRecordedEvidenceInterfaceLockedAsync();
            }
            // This is set before the save, so if the save throws, the loaded map is kept and not
            // reloaded.
            _loaded = true;

            // Persists entries seeded from configuration or evidence on the first load.
            if (_interfaces.Count > 0)
                await SaveLockedAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    private void AddConfiguredSourcesLocked()
    {
        var configuredSourcesAsInterfaces = _serviceConfigs
            .SelectMany(c => c.Sources.Sources);

        foreach (var source in configuredSourcesAsInterfaces)
        {
            // A source without an InterfaceId gets a hash-based id, so the same definition maps to
            // the same id on every start.
            var id = string.IsNullOrWhiteSpace(source.InterfaceId) ? StableId(source) : source.InterfaceId;
            if (!_interfaces.ContainsKey(id))
                _interfaces[id] = FromSourceDefinition(id, source);
        }
    }

    /// <summary>
    /// Recovers an entry only when the store has processed messages and the last 30 days of alerts
    /// name exactly one distinct non-blank interface id.
    /// </summary>
    private async Task AddRecordedEvidenceInterfaceLockedAsync()
    {
        var metrics = await _metricsStore.GetMetricsAsync();
        if (metrics.TotalMessagesProcessed == 0)
            return;

        var recentAlerts = await _metricsStore.GetRecentAlertsAsync(TimeSpan.FromDays(30));
        var recentInterfaceIds = recentAlerts
            .Select(a => a.InterfaceId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (recentInterfaceIds.Count != 1)
            return;

        var interfaceId = recentInterfaceIds[0];
        var evidenceAlerts = recentAlerts
            .Where(a => string.Equals(a.InterfaceId, interfaceId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // OfType drops the nulls returned for blank types, then the families are de-duplicated
        // ignoring case and sorted.
        var messageFamilies = evidenceAlerts
            .Select(a => NormalizeMessageFamily(a.MessageType))
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value)
            .ToList();

        var standard = InferStandard(evidenceAlerts.Select(a => a.MessageType));
        // The name falls back from the first family, to the standard, to "Interface". Families
        // ["ADT^A01", "ORU^R01"] give "ADT^A01 observed feed".
        var name = messageFamilies.FirstOrDefault() ?? standard ?? "Interface";
        // The "bridgelink-" id prefix is the only signal used to pick mirth_api over file_watcher.
        var sourceKind = interfaceId.StartsWith("bridgelink-", StringComparison.OrdinalIgnoreCase)
            ? "mirth_api"
            : "file_watcher";

        _interfaces[interfaceId] = new MonitoredInterface
        {
            Id = interfaceId,
            Name = $"{name} observed feed",
            DirectoryPath = interfaceId,
            Status = metrics.ErrorRate < 10 ? "active" : "degraded",
            CreatedAt = evidenceAlerts.Min(a => a.Timestamp),
            SourceKind = sourceKind,
            Transport = sourceKind == "mirth_api" ? "BridgeLink" : "File watch",
            Standard = standard,
            MessageFamilies = messageFamilies,
            StateBasis = "recorded-evidence"
        };

        _logger.LogInformation("Recovered Loft interface {Id} from persisted metrics and alert evidence", interfaceId);
    }

    /// <summary>
    /// Writes the whole map to a ".tmp" file, then moves it over the registry. If serialization
    /// fails, the existing registry file is left as it was.
    /// </summary>
    private async Task SaveLockedAsync()
    {
        var directory = Path.GetDirectoryName(_registryPath);
        // A bare file name has no directory part, and then the file is written relative to the
        // current directory.
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        var temporaryPath = _registryPath + ".tmp";
        await using (var stream = File.Create(temporaryPath))
        {
            await JsonSerializer.SerializeAsync(stream, _interfaces.Values.OrderBy(i => i.CreatedAt), new JsonSerializerOptions
            {
                WriteIndented = true
            });
        }

        File.Move(temporaryPath, _registryPath, overwrite: true);
    }

    /// <summary>
    /// DirectoryPath falls back through Path, SharePath, BaseUrl, then the port, then the id. A
    /// source with only Port 2575 gets "port 2575". Configured sources start active, stamped with
    /// the load time.
    /// </summary>
    private static MonitoredInterface FromSourceDefinition(string id, SourceDefinition definition)
    {
        return new MonitoredInterface
        {
            Id = id,
            Name = string.IsNullOrWhiteSpace(definition.Name) ? id : definition.Name!,
            DirectoryPath = definition.Path
                ?? definition.SharePath
                ?? definition.BaseUrl
                ?? (definition.Port.HasValue ? $"port {definition.Port}" : id),
            ProfileName = definition.Profile,
            FilePattern = definition.Filter ?? definition.FileFilter ?? "*.hl7",
            Status = "active",
            CreatedAt = DateTime.UtcNow,
            SourceKind = definition.Type,
            Transport = TransportLabel(definition.Type),
            StateBasis = "configured"
        };
    }

    /// <summary>
    /// Hashes "Name|Type|Path|BaseUrl|Port" with SHA-256 and keeps the first 12 lowercase hex
    /// characters. Null parts become empty text, and fields not in the key do not change the id.
    /// </summary>
    private static string StableId(SourceDefinition definition)
    {
        var key = $"{definition.Name}|{definition.Type}|{definition.Path}|{definition.BaseUrl}|{definition.Port}";
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key))).ToLowerInvariant()[..12];
    }

    /// <summary>
    /// Any kind not listed, including file_watcher, is labelled "File watch".
    /// </summary>
    private static string TransportLabel(string sourceKind) => sourceKind switch
    {
        "mllp" => "MLLP listener",
        "mirth_api" => "BridgeLink / Mirth API",
        "sftp" => "SFTP",
        "smb_share" => "SMB share",
        "http" => "HTTP listener",
        "tcp_direct" => "TCP listener",
        "database_poll" => "Database poll",
        _ => "File watch"
    };

    /// <summary>
    /// The checks run in order. Any caret means "HL7 v2", even if other values mention FHIR or X12.
    /// </summary>
    private static string? InferStandard(IEnumerable<string?> messageTypes)
    {
        var values = messageTypes.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!).ToList();
        if (values.Any(value => value.Contains('^'))) return "HL7 v2";
        if (values.Any(value => value.Contains("FHIR", StringComparison.OrdinalIgnoreCase))) return "FHIR";
        if (values.Any(value => value.Contains("X12", StringComparison.OrdinalIgnoreCase))) return "X12";
        return null;
    }

    /// <summary>
    /// Keeps the first two non-empty caret parts. "ADT^A01^ADT_A01" and "ADT^^A01" both give
    /// "ADT^A01". A value with fewer parts, such as "ADT", is returned unchanged.
    /// </summary>
    private static string? NormalizeMessageFamily(string? messageType)
    {
        if (string.IsNullOrWhiteSpace(messageType))
            return null;

        var parts = messageType.Split('^', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 ? $"{parts[0]}^{parts[1]}" : messageType;
    }

    /// <summary>
    /// The persisted shape of a registry entry. System.Text.Json rejects a record lacking a
    /// required member with a JsonException, which the load logs. Other missing properties take the
    /// defaults below.
    /// </summary>
    public sealed class MonitoredInterface
    {
        public required string Id { get; set; }
        public required string Name { get; set; }
        public required string DirectoryPath { get; set; }
        public string FilePattern { get; set; } = "*.hl7";
        public string? ProfileName { get; set; }
        public string Status { get; set; } = "stopped";
        public DateTime CreatedAt { get; set; }
        public string SourceKind { get; set; } = "file_watcher";
        public string? SourceSystem { get; set; }
        public string? SourceType { get; set; }
        public string? SourceSubtype { get; set; }
        public string? ChannelName { get; set; }
        public string? ChannelType { get; set; }
        public string Transport { get; set; } = "File watch";
        public string? Standard { get; set; }
        public List<string> MessageFamilies { get; set; } = [];
        public string? Destination { get; set; }
        public string? DestinationType { get; set; }
        public string? LatestMessageType { get; set; }
        public string StateBasis { get; set; } = "configured";

        /// <summary>
        /// MessageFamilies is copied into a new list, so a snapshot shares no mutable state with
        /// the stored entry.
        /// </summary>
        public MonitoredInterface Copy() => new()
        {
            Id = Id,
            Name = Name,
            DirectoryPath = DirectoryPath,
            FilePattern = FilePattern,
            ProfileName = ProfileName,
            Status = Status,
            CreatedAt = CreatedAt,
            SourceKind = SourceKind,
            SourceSystem = SourceSystem,
            SourceType = SourceType,
            SourceSubtype = SourceSubtype,
            ChannelName = ChannelName,
            ChannelType = ChannelType,
            Transport = Transport,
            Standard = Standard,
            MessageFamilies = MessageFamilies.ToList(),
            Destination = Destination,
            DestinationType = DestinationType,
            LatestMessageType = LatestMessageType,
            StateBasis = StateBasis
        };
    }
}
