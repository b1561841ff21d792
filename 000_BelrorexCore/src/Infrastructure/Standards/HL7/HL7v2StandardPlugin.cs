using Belrorex.Core.Application.Interfaces.Standards;

namespace Belrorex.Core.Infrastructure.Standards.HL7;

/// <summary>
/// Recognises HL7 v2 messages (pipe-delimited, beginning with an MSH segment, MLLP framing
/// characters allowed) as the <c>hl7</c> standard.
/// </summary>
public sealed class HL7v2StandardPlugin : IStandardValidationPlugin
{
    /// <inheritdoc />
    public string StandardName => "hl7";

    /// <inheritdoc />
    public bool CanHandle(string content) => HL7v2Message.TryParse(content, out _, out _);
}
