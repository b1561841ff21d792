using Belrorex.Core;
using Belrorex.Loft.Intelligence.Models;
using Belrorex.Loft.Intelligence.Telemetry;

namespace Belrorex.Bridge.Services.Direct;

/// <summary>
/// The message templates Loft derives from HL7 messages: segment order, field population and a
/// de-identified template, keyed by the structure fingerprint.
/// </summary>
public sealed class TemplateService
{
    private readonly IMessageTemplateExtractor _extractor;

    public TemplateService(IMessageTemplateExtractor extractor) => _extractor = extractor;

    /// <summary>The template of <paramref name="hl7Message"/>; a failure when it cannot be read.</summary>
    public Task<Result<MessageTemplateRecord>> ExtractAsync(string hl7Message) =>
        _extractor.ExtractTemplateAsync(hl7Message);

    /// <summary>The structure fingerprint of <paramref name="hl7Message"/>: equal for messages of one shape.</summary>
    public string Fingerprint(string hl7Message) => _extractor.ComputeStructureFingerprint(hl7Message);
}
