namespace Belrorex.Loft.Mllp;

/// <summary>
/// The acknowledgment a receiver returned for a message sent over MLLP.
/// </summary>
/// <param name="AckMessage">The acknowledgment as received, without MLLP framing.</param>
/// <param name="AckCode">MSA-1 of the acknowledgment (AA, AE, AR, CA, CE, CR), or null when it has none.</param>
/// <param name="RoundTripTime">Time from connecting to receiving the acknowledgment.</param>
public sealed record MllpSendResult(string AckMessage, string? AckCode, TimeSpan RoundTripTime)
{
    /// <summary>True when the receiver accepted the message (AA or CA).</summary>
    public bool IsAccepted => AckCode is "AA" or "CA";
}
