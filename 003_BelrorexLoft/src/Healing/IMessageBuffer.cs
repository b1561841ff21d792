using Belrorex.Loft.Healing.Models;

namespace Belrorex.Loft.Healing;

/// <summary>
/// Buffers messages matching pending healing rules during the review window.
/// </summary>
public interface IMessageBuffer
{
    /// <summary>
    /// Upper bound on messages held per rule during the review window.
    /// </summary>
    int MaxBufferSize { get; }
    /// <summary>
    /// Messages held longer than this count as expired.
    /// </summary>
    TimeSpan MaxBufferAge { get; }

    Task BufferMessageAsync(string ruleId, string interfaceId, string messageId, string content, CancellationToken ct = default);
    /// <summary>
    /// Returns the messages buffered for the rule so they can be processed again.
    /// </summary>
    Task<IReadOnlyList<BufferedMessage>> ReplayAsync(string ruleId, CancellationToken ct = default);
    /// <summary>
    /// Lets go of the messages buffered for the rule.
    /// </summary>
    Task ReleaseAsync(string ruleId, CancellationToken ct = default);
}
