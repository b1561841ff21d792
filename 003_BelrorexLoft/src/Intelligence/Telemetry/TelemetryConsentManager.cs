using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Belrorex.Core.Common;
using Belrorex.Core.Common.Types;
using Belrorex.Loft.Intelligence.Models;

namespace Belrorex.Loft.Intelligence.Telemetry;

/// <summary>
/// Manages telemetry consent state based on subscription tier consent defaults.
/// </summary>
/// <remarks>
/// See spec Part 10: TELEMETRY CONSENT &amp; OPT-OUT
/// </remarks>
public class TelemetryConsentManager : ITelemetryConsentManager
{
    private readonly string _configPath;
    private readonly IRegionDetector _regionDetector;
    private readonly ITelemetryBuffer? _buffer;
    /// <summary>
    /// Guarded by _lock; filled on the first read and replaced on every save.
    /// </summary>
    private ConsentState? _cached;
    private readonly object _lock = new();

    private static readonly ISerializer YamlSerializer = new SerializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .Build();

    /// <summary>
    /// IgnoreUnmatchedProperties lets files with unknown keys still load. Serializer and
    /// deserializer share the underscored convention, so InstallationId is written and read as
    /// installation_id.
    /// </summary>
    private static readonly IDeserializer YamlDeserializer = new DeserializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();

    /// <summary>
    /// Initializes a new instance of the <see cref="TelemetryConsentManager"/> class.
    /// </summary>
    /// <param name="configPath">Path to the consent config file. Defaults to ~/.belrorex/loft/intelligence.yaml.</param>
    /// <param name="regionDetector">Region detector. Defaults to <see cref="SystemRegionDetector"/>.</param>
    /// <param name="buffer">Buffer for purging queued data when opted out (optional).</param>
    public TelemetryConsentManager(string? configPath = null, IRegionDetector? regionDetector = null, ITelemetryBuffer? buffer = null)
    {
        _buffer = buffer;
        _configPath = configPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".belrorex", "loft", "intelligence.yaml");
        _regionDetector = regionDetector ?? new SystemRegionDetector();
    }


    /// <summary>
    /// Gets the current consent state, loading from disk if not cached.
    /// </summary>
    public Task<ConsentState> GetConsentStateAsync()
    {
        lock (_lock)
        {
            if (_cached is not null)
            {
                return Task.FromResult(_cached);
            }
        }

        // A missing, blank or unreadable file yields a default ConsentState instead of throwing.
        var state = LoadFromDisk();

        // See spec Part 10: Ensure installation ID always exists.
        if (string.IsNullOrEmpty(state.InstallationId))
        {
            // Generated once and written back, so later loads return the same ID.
            state = state with { InstallationId = Guid.NewGuid().ToString() };
            SaveToDisk(state);
        }

        lock (_lock)
        {
            _cached = state;
        }

        return Task.FromResult(state);
    }

    /// <summary>
    /// Saves the consent state to disk. Purges buffered telemetry when transitioning to disabled.
    /// </summary>
    public async Task SaveConsentStateAsync(ConsentState state)
    {
        // See spec Part 10: Preserve installation ID — never allow it to be overwritten.
        if (string.IsNullOrEmpty(state.InstallationId))
        {
            var existing = LoadFromDisk();

            // An empty incoming ID is replaced by the one on disk, or by a new one if the file has
            // none; a non-empty ID is written as given.
            state = !string.IsNullOrEmpty(existing.InstallationId)
                ? state with { InstallationId = existing.InstallationId }
                : state with { InstallationId = Guid.NewGuid().ToString() };
        }

        SaveToDisk(state);

        // The cache is replaced only after the write returns; a write that throws leaves the
        // previous cached state.
        lock (_lock)
        {
            _cached = state;
        }

        // See spec Part 10: Purge local buffer on opt-out.

        if (!state.Enabled && _buffer is not null)
        {
            // Runs on every save with Enabled false, not only on a change; without a buffer
            // nothing is purged.
            await _buffer.PurgeAllAsync();
        }
    }

    /// <summary>
    /// Checks whether collection is allowed for a specific telemetry type.
    /// </summary>
    public async Task<bool> IsCollectionAllowedAsync(TelemetryType type)
    {
        var state = await GetConsentStateAsync();

        // The master switch overrides every category flag.
        if (!state.Enabled)
        {
            return false;
        }

        return type switch
        {
            TelemetryType.InterfaceMetadata => state.Categories.InterfaceMetadata,
            TelemetryType.MessageTemplate => state.Categories.MessageTemplates,
            TelemetryType.ValidationPattern => state.Categories.ValidationPatterns,
            TelemetryType.DeviationFingerprint => state.Categories.DeviationFingerprints,
            TelemetryType.TerminologyDistribution => state.Categories.InterfaceMetadata, // same category as interface
            _ => false
        };
    }

    /// <inheritdoc/>
    public ConsentState GetDefaultConsent(string subscriptionTier)
    {
        // Names matching a SubscriptionTier member parse without regard to case; other strings,
        // null included, fall back to Free unless they equal "Teams".
        if (!Enum.TryParse<SubscriptionTier>(subscriptionTier, ignoreCase: true, out var tier))
        {
            tier = string.Equals(subscriptionTier, "Teams", StringComparison.OrdinalIgnoreCase)
                ? SubscriptionTier.Teams
                : SubscriptionTier.Free;
        }

        return GetDefaultConsent(tier);
    }

    /// <inheritdoc/>
    public ConsentState GetDefaultConsent(SubscriptionTier tier)
    {
        // Paid is on everywhere, Enterprise is on only outside EU/UK GDPR regions, and every other
        // tier starts off. The region is read on each call.
        var enableByDefault = tier switch
        {
            SubscriptionTier.Paid => true,
            SubscriptionTier.Enterprise when !RegionPolicy.IsEuUkGdprRegion(_regionDetector.GetCurrentRegionCode()) => true,
            _ => false
        };

        // Each call creates a fresh InstallationId, so no two defaults share one.
        return new ConsentState
        {
            Enabled = enableByDefault,
            ConsentLevel = enableByDefault ? "standard" : "off",
            FirstRunAcknowledged = false,
            InstallationId = Guid.NewGuid().ToString(),
            Categories = new ConsentCategories
            {
                InterfaceMetadata = enableByDefault,
                MessageTemplates = enableByDefault,
                ValidationPatterns = enableByDefault,
                DeviationFingerprints = enableByDefault
            }
        };
    }

    /// <summary>
    /// Loads the consent state from disk.
    /// </summary>
    private ConsentState LoadFromDisk()
    {
        try
        {
            if (!File.Exists(_configPath))
            {
                return new ConsentState();
            }

            var yaml = File.ReadAllText(_configPath);
            if (string.IsNullOrWhiteSpace(yaml))
            {
                return new ConsentState();
            }

            // A document that deserializes to null also yields the defaults.
            return YamlDeserializer.Deserialize<ConsentState>(yaml) ?? new ConsentState();
        }
        catch
        {
            // See spec Part 10: Gracefully handle corrupt or missing config files.
            return new ConsentState();
        }
    }

    /// <summary>
    /// Saves the consent state to disk.
    /// </summary>
    private void SaveToDisk(ConsentState state)
    {
        // GetDirectoryName is empty for a bare file name, and the file is then written relative to
        // the current directory.
        var directory = Path.GetDirectoryName(_configPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var yaml = YamlSerializer.Serialize(state);
        // Rewrites the whole file; nothing from the earlier content is merged.
        File.WriteAllText(_configPath, yaml);
    }
}
