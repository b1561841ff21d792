using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Deployment;

/// <summary>
/// Holds the observability profile in one server-side JSON file (by default
/// <c>~/.belrorex/loft/observability-profile.json</c>): the current profile and the append-only
/// history of switches. A missing file means the default profile, never switched. Writes go to a
/// temporary file that replaces the old one, so a reader never sees half a file.
/// </summary>
public sealed class FileObservabilityProfileStore : IObservabilityProfileStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly TimeProvider _clock;
    private readonly ILogger<FileObservabilityProfileStore>? _logger;
    private readonly object _gate = new();

    public FileObservabilityProfileStore(
        string? profilePath = null,
        TimeProvider? clock = null,
        ILogger<FileObservabilityProfileStore>? logger = null)
    {
        _path = profilePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".belrorex", "loft", "observability-profile.json");
        _clock = clock ?? TimeProvider.System;
        _logger = logger;
    }

    /// <inheritdoc />
    public ObservabilityProfileState Current()
    {
        lock (_gate)
        {
            var document = Read();
            return document.Current is { } current && ObservabilityProfileState.FromWire(current.Profile) is { } profile
                ? new ObservabilityProfileState(profile, current.ChangedAt, current.Reason)
                : new ObservabilityProfileState(ObservabilityProfileState.Default, DateTimeOffset.MinValue);
        }
    }

    /// <inheritdoc />
    public ObservabilityProfileSwitch Switch(ObservabilityProfile profile, string? reason = null)
    {
        lock (_gate)
        {
            var document = Read();
            var from = document.Current is { } current && ObservabilityProfileState.FromWire(current.Profile) is { } known
                ? known
                : ObservabilityProfileState.Default;
            var at = _clock.GetUtcNow();
            var trimmed = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
            var record = new SwitchEntry(
                ObservabilityProfileState.ToWire(from), ObservabilityProfileState.ToWire(profile), at, trimmed);
            Write(new ProfileDocument(
                new StateEntry(ObservabilityProfileState.ToWire(profile), at, trimmed),
                [.. document.History ?? [], record]));
            return new ObservabilityProfileSwitch(from, profile, at, trimmed!);
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<ObservabilityProfileSwitch> History()
    {
        lock (_gate)
        {
            return (Read().History ?? [])
                .Select(entry => new ObservabilityProfileSwitch(
                    ObservabilityProfileState.FromWire(entry.From) ?? ObservabilityProfileState.Default,
                    ObservabilityProfileState.FromWire(entry.To) ?? ObservabilityProfileState.Default,
                    entry.At,
                    entry.Reason!))
                .ToList();
        }
    }

    private ProfileDocument Read()
    {
        if (!File.Exists(_path))
        {
            return new ProfileDocument(null, []);
        }

        try
        {
            return JsonSerializer.Deserialize<ProfileDocument>(File.ReadAllText(_path), JsonOptions) ?? new ProfileDocument(null, []);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning("Observability profile file {Path} is unreadable ({Error}); the default profile applies.", _path, exception.Message);
            return new ProfileDocument(null, []);
        }
    }

    private void Write(ProfileDocument document)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temporary = _path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(document, JsonOptions));
        File.Move(temporary, _path, overwrite: true);
    }

    private sealed record ProfileDocument(StateEntry? Current, IReadOnlyList<SwitchEntry>? History);

    private sealed record StateEntry(string Profile, DateTimeOffset ChangedAt, string? Reason);

    private sealed record SwitchEntry(string From, string To, DateTimeOffset At, string? Reason);
}
