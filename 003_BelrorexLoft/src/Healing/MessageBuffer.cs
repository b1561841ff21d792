/*
 * Holds incoming messages per healing rule while that rule awaits review, and bounds them by age
 * and by count. Each BufferMessageAsync call first purges entries older than MaxBufferAge. Then,
 * if the rule's buffer is at MaxBufferSize, it drops the first stored entry and writes an audit
 * record and a warning alert. Only after that does it store the new message, plus a copy keyed by
 * message id. ReplayAsync hands back the buffered list and empties it, while ReleaseAsync empties
 * it without returning anything.
 */
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Healing.Models;

namespace Belrorex.Loft.Healing;

public sealed class MessageBuffer(
    IHealingReviewRepository repository,
    IAlertProviderRegistry alertRegistry,
    IHealingAuditService auditService) : IMessageBuffer
{
    public int MaxBufferSize { get; } = 1000;
    public TimeSpan MaxBufferAge { get; } = TimeSpan.FromHours(4);

    public async Task BufferMessageAsync(string ruleId, string interfaceId, string messageId, string content, CancellationToken ct = default)
    {
        // Check TTL
        var cutoff = DateTime.UtcNow - MaxBufferAge;
        // The expired list is fetched only for its count, which goes into the audit entry. Removal
        // uses the same cutoff, so a buffer with nothing older than four hours skips both the
        // delete and the audit.
        var expired = await repository.GetExpiredMessagesAsync(ruleId, cutoff, ct);
        if (expired.Count > 0)
        {
            await repository.RemoveExpiredMessagesAsync(ruleId, cutoff, ct);
            await auditService.LogAsync(ruleId, interfaceId, "buffer_ttl_expiry", null, null,
                $"{{\"expiredCount\":{expired.Count}}}", ct);
        }

        // Check overflow
        var count = await repository.GetBufferCountAsync(ruleId, ct);
        // With the default cap of 1000, a buffer already holding 1000 entries loses one before the
        // insert below, so afterwards it holds 1000 again rather than 1001.
        if (count >= MaxBufferSize)
        {
            var buffered = await repository.GetBufferedMessagesAsync(ruleId, ct);
            if (buffered.Count > 0)
            {
                // Only the oldest entry is deleted (received no later than it); the others stay stored.
                await repository.RemoveExpiredMessagesAsync(ruleId, buffered[0].ReceivedAt.AddTicks(1), ct);
                await auditService.LogAsync(ruleId, interfaceId, "buffer_overflow", null, null,
                    $"{{\"releasedMessageId\":\"{buffered[0].MessageId}\"}}", ct);

                // Alert for buffer overflow
                var overflowAlert = new LoftAlert
                {
                    FilePath = $"healing-rule:{ruleId}",
                    Severity = "Warning",
                    Summary = $"Message buffer overflow for rule {ruleId}. Oldest message released.",
                    Timestamp = DateTime.UtcNow,
                    ErrorCount = 0,
                    WarningCount = 1,
                    Details = [$"Buffer at capacity ({MaxBufferSize}). Released message {buffered[0].MessageId}"]
                };
                await alertRegistry.SendAlertToAllAsync(overflowAlert, ct);
            }
        }

        await repository.BufferMessageAsync(ruleId, messageId, content, DateTime.UtcNow, ct);
        await repository.SaveOriginalAsync(messageId, content, DateTime.UtcNow, ct);
    }

    public async Task<IReadOnlyList<BufferedMessage>> ReplayAsync(string ruleId, CancellationToken ct = default)
    {
        var messages = await repository.GetBufferedMessagesAsync(ruleId, ct);
        await repository.ClearBufferAsync(ruleId, ct);
        return messages;
    }

    public async Task ReleaseAsync(string ruleId, CancellationToken ct = default)
    {
        await repository.ClearBufferAsync(ruleId, ct);
    }
}
