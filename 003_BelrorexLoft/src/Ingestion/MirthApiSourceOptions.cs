using Belrorex.Loft.Sources.Mirth;

namespace Belrorex.Loft.Ingestion;

/// <summary>
/// Configuration for <see cref="MirthApiSource"/>. Exactly one of <see cref="ChannelId"/>
/// (single-channel mode) or <see cref="ChannelFilter"/> (multi-channel mode) is set.
/// </summary>
public sealed class MirthApiSourceOptions
{
    /// <summary>Mirth Connect server root, e.g. <c>https://mirth:8443</c>.</summary>
    public required string BaseUrl { get; init; }

    /// <summary>The one channel polled in single-channel mode.</summary>
    public string? ChannelId { get; init; }

    /// <summary>Selects the discovered channels polled in multi-channel mode.</summary>
    public MirthChannelFilter? ChannelFilter { get; init; }

    /// <summary>Interface id for the messages; see <see cref="ResolvedInterfaceId"/>.</summary>
    public string? InterfaceId { get; init; }

    /// <summary>Wait between poll cycles.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How long a channel discovery stays fresh in multi-channel mode.</summary>
    public TimeSpan DiscoveryInterval { get; init; } = TimeSpan.FromMinutes(5);

    public string? Username { get; init; }

    public string? Password { get; init; }

    /// <summary>Sent as the <c>X-Requested-With</c> header when set.</summary>
    public string? ApiKey { get; init; }

    /// <summary>Attempts per channel poll before a transient failure gives an empty batch.</summary>
    public int MaxRetries { get; init; } = 3;

    /// <summary>
    /// <see cref="InterfaceId"/> when set; otherwise <c>mirth-{ChannelId}</c>, or <c>mirth</c> in
    /// multi-channel mode (where the channel id is appended per message).
    /// </summary>
    public string ResolvedInterfaceId =>
        !string.IsNullOrWhiteSpace(InterfaceId) ? InterfaceId
        : !string.IsNullOrWhiteSpace(ChannelId) ? $"mirth-{ChannelId}"
        : "mirth";
}
