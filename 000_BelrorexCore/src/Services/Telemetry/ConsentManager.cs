using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belrorex.Core.Services.Telemetry;

/// <summary>
/// <see cref="IConsentManager"/> over the consent file <c>~/.belrorex/telemetry-consent.json</c>
/// (<c>{"level":"Full","consentedAt":"..."}</c>). The file is read on every call, so a change takes
/// effect at once; a missing or unreadable file means no explicit consent.
/// </summary>
public sealed class ConsentManager : IConsentManager
{
    private readonly string _path;

    /// <summary>Uses the default consent file under the user's home folder.</summary>
    public ConsentManager()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".belrorex", "telemetry-consent.json"))
    {
    }

    /// <summary>Uses the given consent file.</summary>
    public ConsentManager(string path) => _path = path;

    /// <inheritdoc />
    public async Task<bool> HasExplicitConsentAsync() => await ReadAsync() is not null;

    /// <inheritdoc />
    public async Task<TelemetryLevel> GetConsentedLevelAsync() => (await ReadAsync())?.Level ?? TelemetryLevel.Off;

    private async Task<ConsentFile?> ReadAsync()
    {
        if (!File.Exists(_path))
            return null;

        try
        {
            await using var stream = File.OpenRead(_path);
            return await JsonSerializer.DeserializeAsync<ConsentFile>(stream, JsonOptions);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private sealed class ConsentFile
    {
        public TelemetryLevel Level { get; set; }
        public DateTimeOffset? ConsentedAt { get; set; }
    }
}
