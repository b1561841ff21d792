namespace Belrorex.Loft.Sources.Mirth;

using System;

/// <summary>
/// Snapshot of a Mirth Connect server's identity, captured at
/// connector-load time. Cached rather than re-fetched per probe
/// because the version doesn't change post-install — re-asking
/// would just generate log noise.
/// </summary>
public record MirthServerInfo
{
    /// <summary>
    /// Mirth version reported by <c>GET /server/version</c>.
    /// Unknown until first contact, and in degraded mode if Mirth
    /// is unreachable. Annotation-only — not used for adapter
    /// gating in the MVP.
    /// </summary>
    public required MirthVersion Version { get; init; }

    /// <summary>
    /// When this snapshot was captured. We do not (yet) re-discover
    /// after install events or upgrades; if you triggered an
    /// upgrade Mirth's version endpoint will continue to report
    /// the post-upgrade version, and reconnecting the Loft or
    /// re-resolving the source picks it up.
    /// </summary>
    public DateTimeOffset FetchedAt { get; init; } = DateTimeOffset.UtcNow;
}
