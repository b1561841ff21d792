using Belrorex.Core;
using Belrorex.Loft.Intelligence.Models;

namespace Belrorex.Loft.Intelligence.Telemetry;

/// <summary>
/// Extracts de-identified structural templates from HL7 messages.
/// </summary>
public interface IMessageTemplateExtractor
{
    /// <summary>
    /// Extracts a de-identified message template containing only structural metadata.
    /// </summary>
    Task<Result<MessageTemplateRecord>> ExtractTemplateAsync(string hl7Message);

    /// <summary>
    /// Computes the structure fingerprint for an HL7 message.
    /// </summary>
    string ComputeStructureFingerprint(string hl7Message);
}
