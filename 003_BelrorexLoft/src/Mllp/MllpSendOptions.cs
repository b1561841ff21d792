namespace Belrorex.Loft.Mllp;

/// <summary>
/// Options for one <see cref="IMllpClient.SendAsync"/> call.
/// </summary>
public sealed record MllpSendOptions
{
    /// <summary>Time allowed for connecting, sending and receiving the acknowledgment together.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);
}
