/*
 * Classifies an HL7v2 acknowledgment from its MSA segment, and for outbound messages works out
 * from MSH which acknowledgment to await. ReadAcceptance maps the first component of the MSA code
 * to an outcome. It takes the responder and message type from MSH and the acknowledged control id
 * from MSA. ReadDispatch skips ACKs and messages that want no acknowledgment, and returns the
 * control id with the receiving application. Both methods split on '|' and '^' through the shared
 * AcceptanceParsing.
 */
namespace Belrorex.Loft.Acceptance;

/// <summary>
/// Acceptance detector for an HL7v2 ACK message, classifying its MSA-1 acknowledgment code.
/// </summary>
public sealed class Hl7v2AcceptanceDetector : IAcceptanceDetector
{
    /// <summary>
    /// The A and C forms of each code map to the same outcome. Lookup is ordinal, so the code is
    /// upper-cased before it gets here.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, AcceptanceOutcome> Codes = new Dictionary<string, AcceptanceOutcome>(StringComparer.Ordinal)
    {
        ["AA"] = AcceptanceOutcome.Accepted,
        ["CA"] = AcceptanceOutcome.Accepted,
        ["AE"] = AcceptanceOutcome.Errored,
        ["CE"] = AcceptanceOutcome.Errored,
        ["AR"] = AcceptanceOutcome.Rejected,
        ["CR"] = AcceptanceOutcome.Rejected,
    };

    private readonly AcceptanceParsing _parsing;
    private readonly AcceptanceReasonCodes _reasonCodes;

    public Hl7v2AcceptanceDetector(AcceptanceParsing? parsing = null, AcceptanceReasonCodes? reasonCodes = null)
    {
        _parsing = parsing ?? new AcceptanceParsing();
        _reasonCodes = reasonCodes ?? new AcceptanceReasonCodes();
    }

    public string Name => "hl7-msa";

    public string Standard => "HL7v2";

    public AcceptanceSignal? ReadAcceptance(string content)
    {
        // Shares the XML reader's character cap, so oversized or blank content is refused before
        // any segment scan.
        if (content.Length > AcceptanceXmlReader.MaximumCharacters || string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        var msaFields = _parsing.Segment(content, "MSA", '|');
        if (msaFields is null)
        {
            return null;
        }

        // Upper-casing lets "aa" match AA. An unknown or missing code gives Unclassified, yet the
        // raw code still feeds the reason.
        var code = _parsing.Component(_parsing.Field(msaFields, 1), '^', 0)?.ToUpperInvariant();
        var outcome = code is not null && Codes.TryGetValue(code, out var mapped) ? mapped : AcceptanceOutcome.Unclassified;

        // A missing MSH segment is tolerated here: the responder and message type are simply null
        // while the MSA result stands.
        var mshFields = _parsing.Segment(content, "MSH", '|');
        // Without an MSH segment, these lookups simply give null values.
        string? responder = _parsing.Component(_parsing.Field(mshFields, 2), '^', 0);
        string? correlationId = _parsing.Component(_parsing.Field(msaFields, 2), '^', 0);
        string? messageType = _parsing.Field(mshFields, 8);

        return new AcceptanceSignal(outcome, _reasonCodes.Normalize(code), responder, correlationId, messageType);
    }

    public DispatchExpectation? ReadDispatch(string content)
    {
        if (content.Length > AcceptanceXmlReader.MaximumCharacters || string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        var mshFields = _parsing.Segment(content, "MSH", '|');
        if (mshFields is null)
        {
            return null;
        }

        // An ACK is itself an acknowledgment, not a dispatch that awaits one.
        if (string.Equals(_parsing.Component(_parsing.Field(mshFields, 8), '^', 0), "ACK", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var controlId = _parsing.Field(mshFields, 9);
        // Without a control id there is nothing to correlate an acknowledgment with, so no
        // expectation is produced.
        if (controlId is null)
        {
            return null;
        }

        // A message that declines both the accept and the application acknowledgment expects none.
        var acceptAcknowledgmentType = _parsing.Field(mshFields, 14)?.ToUpperInvariant();
        var applicationAcknowledgmentType = _parsing.Field(mshFields, 15)?.ToUpperInvariant();
        // Both fields must be NE to skip. "NE" paired with "AL", or an absent field, still
        // produces an expectation.
        if (acceptAcknowledgmentType == "NE" && applicationAcknowledgmentType == "NE")
        {
            return null;
        }

        // Only the first component of the receiving application is kept, in the same way the
        // responder is read in ReadAcceptance.
        var receivingApplication = _parsing.Component(_parsing.Field(mshFields, 4), '^', 0);
        return new DispatchExpectation(controlId, receivingApplication);
    }
}
