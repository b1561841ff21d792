/*
 * Two immutable records carry per-source monitoring settings. One reports a source's name, type
 * and interface along with its settings. The other carries the same ten settings as a request to
 * change them. Every setting in both records is nullable, so each may be left null.
 */
namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Response model for per-source monitoring configuration.
/// </summary>
public record SourceMonitoringConfigResponse
{
    public required string Name { get; init; }
    public required string Type { get; init; }
    /// <summary>
    /// Unlike Name and Type, InterfaceId is not required; when an initializer omits it, it holds
    /// the empty string rather than null.
    /// </summary>
    public string InterfaceId { get; init; } = string.Empty;
    public string? ValidationMode { get; init; }
    public string? Profile { get; init; }
    public bool? AlertOnWarnings { get; init; }
    /// <summary>
    /// SilenceThreshold, ExpectFirstMessageWithin, QuietHours and MpiTimeout are plain strings, so
    /// this type checks none of their formats.
    /// </summary>
    public string? SilenceThreshold { get; init; }
    public string? ExpectFirstMessageWithin { get; init; }
    public string? QuietHours { get; init; }
    public bool? TrackOrderLinkage { get; init; }
    public bool? VerifyIdentity { get; init; }
    public string? MpiEndpoint { get; init; }
    public string? MpiTimeout { get; init; }
}

/// <summary>
/// Request to update per-source monitoring overrides.
/// </summary>
public record UpdateSourceMonitoringConfigRequest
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
}
