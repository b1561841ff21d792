namespace Belrorex.Loft.Sources.Mirth;

using System;

/// <summary>
/// Outcome of a manual-dispatch POST. Mirth's response is HTTP
/// 200 with the message id embedded in an XML wrapper; this
/// type is what's left after we strip the wrapper.
/// </summary>
public record MirthSendResult
{
    /// <summary>
    /// The channel id the dispatch was posted to.
    /// </summary>
    public required string ChannelId { get; init; }

    /// <summary>
    /// The Mirth-assigned message id. Worth keeping — it's the
    /// only handle you get for cross-referencing the dispatch in
    /// Mirth's dashboard or message browser, and Mirth assigns
    /// it synchronously regardless of downstream processing
    /// outcome.
    /// </summary>
    public long? MessageId { get; init; }

    /// <summary>
    /// When Mirth handed back the dispatch acknowledgement.
    /// Notes what the dispatch POSTed and when, but doesn't tell the
    /// operator whether their message got through (Mirth doesn't
    /// surface transport failures at this layer).
    /// </summary>
    public DateTimeOffset AcceptedAt { get; init; } = DateTimeOffset.UtcNow;
}
