// Acceptance outcome at the producer seam. Each signal carries a governed reason
// code, the observed responder and the acknowledged correlation pair, plus an
// optional correlation scope.
namespace Belrorex.Loft.Acceptance;

public sealed record AcceptanceSignal(
    AcceptanceOutcome Outcome,
    string ReasonCode,
    string Responder,
    string AcknowledgedCorrelationId,
    string AcknowledgedClassHint)
{
    /// <summary>
    /// Left null unless set in an initializer, and still takes part in record equality.
    /// </summary>
    public string CorrelationScope { get; init; }
}
