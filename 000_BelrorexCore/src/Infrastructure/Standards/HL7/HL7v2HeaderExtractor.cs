using Belrorex.Core.Application.Interfaces.Standards;

namespace Belrorex.Core.Infrastructure.Standards.HL7;

/// <summary>
/// Reads an HL7 v2 message's routing header: the message type from MSH-9 (<c>TYPE^TRIGGER</c>)
/// and the sending application from MSH-3 (its first component).
/// </summary>
public sealed class HL7v2HeaderExtractor : IStandardHeaderExtractor
{
    /// <inheritdoc />
    public string StandardName => "hl7";

    /// <inheritdoc />
    public StandardMessageHeader Extract(string content)
    {
        if (!HL7v2Message.TryParse(content, out var message, out _))
            return new StandardMessageHeader(null, null);

        var msh3 = message!.GetSegment("MSH")?.GetField(3);
        var sendingApp = string.IsNullOrEmpty(msh3) ? null : msh3.Split(message.ComponentSeparator)[0];
        return new StandardMessageHeader(message.MessageType, string.IsNullOrEmpty(sendingApp) ? null : sendingApp);
    }
}
