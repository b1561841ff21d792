namespace Belrorex.Loft.Sources.Mirth;

using System;

/// <summary>
/// A single entry from Mirth's <c>/events</c> log — administrative
/// audit trail covering logins, channel state changes, configuration
/// imports/exports, and similar. Distinct from MirthMessage (per-
/// message audit trail) and from the Loft's own <see cref="Belrorex.Loft.Topology.DiagnosticEvent"/>
/// (which is internal Loft plumbing).
/// </summary>
public record MirthEvent
{
    /// <summary>
    /// Mirth's auto-incrementing event id. Stable across reads —
    /// the Screen surface paginates by walking <c>maxEventId</c>
    /// downward rather than by offset, so reshuffling doesn't
    /// happen between page fetches.
    /// </summary>
    public required long EventId { get; init; }

    /// <summary>
    /// Required and, unlike FetchedAt and AcceptedAt, given no UtcNow default, so every event must
    /// be built with an explicit time.
    /// </summary>
    public required DateTimeOffset OccurredAt { get; init; }

    /// <summary>
    /// Mirth's own severity classification. Mirth uses a small
    /// fixed set; deviations get coerced to Info so the UI side
    /// doesn't have to switch over arbitrary strings.
    /// </summary>
    public required MirthEventSeverity Severity { get; init; }

    /// <summary>
    /// Mirth's event-type string. Conventionally short (e.g.
    /// <c>USER_LOGIN</c>, <c>CHANNEL_DEPLOYED</c>, <c>IMPORT_CHANNEL</c>).
    /// </summary>
    public string EventType { get; init; }

    public string Outcome { get; init; }

    /// <summary>
    /// Required, unlike EventType and Outcome, which an initializer may leave unset. Every event
    /// therefore carries message text.
    /// </summary>
    public required string Message { get; init; }

    /// <summary>
    /// Channel id this event refers to, when applicable. Empty for
    /// server-wide events (e.g. login attempts, settings changes).
    /// The Screen can use this to render a per-channel link rather
    /// than presenting the raw id.
    /// </summary>
    public string? ChannelId { get; init; }

    /// <summary>
    /// Nullable like ChannelId, so it can be absent on some events.
    /// </summary>
    public string? UserName { get; init; }
}
