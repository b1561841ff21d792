namespace Belrorex.Loft.Commissioning;

/// <summary>
/// Authorizes routing assertions from commissioned evidence. A pure decision
/// procedure: it never calls an endpoint, sends a request, or reads a token,
/// credential, passphrase, or signing key. The caller supplies the commission
/// as of the check; the decision reads only the commission's own date values,
/// so a caller can prove a boundary exactly at the expires instant.
/// </summary>
public interface ICommissionedAssertionAuthorizer
{
    /// <summary>
    /// The commission's dates are compared to asOfUtc exactly, so a boundary at the expires instant
    /// can be tested without real time.
    /// </summary>
    LoftCommissionInventory Authorize(LoftCommission commission, DateTimeOffset asOfUtc);
}
