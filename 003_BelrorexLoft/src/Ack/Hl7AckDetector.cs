namespace Belrorex.Loft.Ack;

using Belrorex.Loft.Ingestion;

/// <summary>
/// Detects purely-ACK HL7 v2 messages by walking the first segment line. A
/// message is an ACK when its MSH-9.1 (Message Type) field equals "ACK".
/// </summary>
public sealed class Hl7AckDetector : IAckDetector
{
    public string Name => "hl7-msh9";

    public bool IsAck(IngestedMessage message)
    {
        var content = message.RawContent;
        if (string.IsNullOrWhiteSpace(content))
        {
            return false;
        }

        // Empty lines are dropped, so CR, LF and CRLF line endings all work; the first line
        // starting "MSH|" is used even if other lines come before it.
        var firstLine = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                               .FirstOrDefault(l => l.StartsWith("MSH|", StringComparison.Ordinal));
        if (firstLine is null)
        {
            return false;
        }

        // For example, in "MSH|^~\&|A|B|C|D|20240101||ACK^A01|1|P|2.5", fields[8] is "ACK^A01".
        var fields = firstLine.Split('|');
        // fields[0] is the segment ID (MSH) and MSH-1 is the separator itself, so
        // after split fields[8] corresponds to MSH-9 (Message Type). The components
        // inside MSH-9 are ^-separated: MSH-9.1 (Message Type) ^ MSH-9.2 (Trigger Event) ^ ...
        if (fields.Length < 9)
        {
            return false;
        }
        // Split always returns at least one element, so components[0] exists even when MSH-9 is
        // empty. The type match ignores case, unlike the "MSH|" prefix check, which is
        // case-sensitive.
        var components = fields[8].Split('^');
        return string.Equals(components[0], "ACK", StringComparison.OrdinalIgnoreCase);
    }
}
