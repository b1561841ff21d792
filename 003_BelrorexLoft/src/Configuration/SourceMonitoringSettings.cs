namespace Belrorex.Loft.Configuration;

/// <summary>
/// The per-source monitoring keys that can be edited on a configured source. A null or blank value
/// means the key is removed, so the source falls back to its default.
/// </summary>
public sealed class SourceMonitoringSettings
{
    public string? ValidationMode { get; init; }

    public string? Profile { get; init; }

    public bool? AlertOnWarnings { get; init; }

    public string? SilenceThreshold { get; init; }

    public string? ExpectFirstMessageWithin { get; init; }

    public string? QuietHours { get; init; }

    public bool? TrackOrderLinkage { get; init; }

    public bool? VerifyIdentity { get; init; }

    public string? MpiEndpoint { get; init; }

    public string? MpiTimeout { get; init; }

    /// <summary>
    /// Sets these values on <paramref name="source"/> the way the configuration writer stores them:
    /// text trimmed, blank text and null values cleared.
    /// </summary>
    public void ApplyTo(SourceDefinition source)
    {
        ArgumentNullException.ThrowIfNull(source);

        source.ValidationMode = Clean(ValidationMode);
        source.Profile = Clean(Profile);
        source.AlertOnWarnings = AlertOnWarnings;
        source.SilenceThreshold = Clean(SilenceThreshold);
        source.ExpectFirstMessageWithin = Clean(ExpectFirstMessageWithin);
        source.QuietHours = Clean(QuietHours);
        source.TrackOrderLinkage = TrackOrderLinkage;
        source.VerifyIdentity = VerifyIdentity;
        source.MpiEndpoint = Clean(MpiEndpoint);
        source.MpiTimeout = Clean(MpiTimeout);
    }

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
