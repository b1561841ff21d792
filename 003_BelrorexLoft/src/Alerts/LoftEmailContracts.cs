/*
 * Immutable records describe an outgoing HTML email and any file attachments it carries.
 */
namespace Belrorex.Loft.Alerts;

public sealed record LoftEmailAttachment(string FileName, string ContentType, byte[] Content);

/// <summary>
/// Attachments is null when omitted, rather than an empty list.
/// </summary>
public sealed record LoftEmailMessage(
    string From,
    IReadOnlyList<string> To,
    string Subject,
    string Html,
    IReadOnlyList<LoftEmailAttachment>? Attachments = null);
