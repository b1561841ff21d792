/*
 * Holds one review item with required identifiers, severity, rule type and deviation summary, plus
 * optional before, after and original message previews, each a MessagePreview of content, type and
 * timestamp.
 */
using System;

namespace Belrorex.Loft.Healing.Models;

public record ReviewQueueEntry
{
    public required string Id { get; init; }
    public required string RuleId { get; init; }
    public required string InterfaceId { get; init; }
    public required string Severity { get; init; }
    public required string DeviationSummary { get; init; }
    public required string RuleType { get; init; }
    public MessagePreview? BeforePreview { get; init; }
    public MessagePreview? AfterPreview { get; init; }
    public MessagePreview? OriginalPreview { get; init; }
    /// <summary>
    /// Unlike the string members this is not required, so an initializer that omits it leaves
    /// DateTime.MinValue.
    /// </summary>
    public DateTime CreatedAt { get; init; }
}

public record MessagePreview(
    string Content,
    string MessageType,
    DateTime Timestamp);
