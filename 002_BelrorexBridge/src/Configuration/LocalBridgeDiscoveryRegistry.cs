using System.Text.Json;

namespace Belrorex.Bridge.Configuration;

/// <summary>
/// Publishes a same-user discovery document for a loopback bridge, unless the registry mode
/// is set to sidecar; Fishbowl then remains the owner and republisher.
/// </summary>
public static class LocalBridgeDiscoveryRegistry
{
    private const string ModeEnvironmentVariable = "BELROREX_BRIDGE_REGISTRY_MODE";
    private const string SidecarMode = "sidecar";
    private const int SchemaVersion = 1;

    /// <summary>
    /// Read on every access. An unset variable, or any value other than "sidecar" in any case,
    /// enables publishing.
    /// </summary>
    public static bool IsEnabled =>
        !string.Equals(Environment.GetEnvironmentVariable(ModeEnvironmentVariable), SidecarMode, StringComparison.OrdinalIgnoreCase);

    public static void Publish(string listenUrl)
    {
        // Only loopback URLs with a valid port are published, and never in sidecar mode.
        if (!IsEnabled
            || !Uri.TryCreate(listenUrl, UriKind.Absolute, out var uri)
            || !uri.IsLoopback
            || uri.Port is <= 0 or > 65535)
        {
            return;
        }

        try
        {
            var active = ActivePath();
            var directory = Path.GetDirectoryName(active)!;
            Directory.CreateDirectory(directory);
            var document = new LocalBridgeDiscovery(
                SchemaVersion,
                Environment.ProcessId,
                $"http://127.0.0.1:{uri.Port}",
                DateTimeOffset.UtcNow);

            // A per-process temp name keeps concurrent launchers from sharing one temp file. The
            // overwrite move replaces active.json in one step rather than rewriting it in place.
            var temporary = $"{active}.{Environment.ProcessId}.tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(document));
            File.Move(temporary, active, overwrite: true);
        }
        catch
        {
            // Discovery is compatibility infrastructure. The primary HTTP runtime
            // must not stop because a same-user discovery file could not be replaced.
        }
    }

    public static void RemoveIfOwned()
    {
        try
        {
            var active = ActivePath();
            if (!File.Exists(active))
            {
                return;
            }

            var document = JsonSerializer.Deserialize<LocalBridgeDiscovery>(File.ReadAllText(active));
            // Only the process named in the file deletes it, so a superseded bridge leaves the
            // newer document in place.
            if (document?.ProcessId == Environment.ProcessId)
            {
                File.Delete(active);
            }
        }
        catch
        {
            // A newer launcher may already have replaced the document.
        }
    }

    private static string ActivePath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".belrorex", "bridge", "active.json");

    /// <summary>
    /// Property names are the on-disk format, so renaming them changes what readers of active.json
    /// see.
    /// </summary>
    private sealed record LocalBridgeDiscovery(
        int SchemaVersion,
        int ProcessId,
        string ApiBase,
        DateTimeOffset StartedAtUtc);
}
