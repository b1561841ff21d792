namespace Belrorex.Core.Application.Interfaces.Subscription;

/// <summary>
/// Tells whether the product runs as a customer-hosted (on-premises) install.
/// </summary>
public interface IOnPremModeProvider
{
    /// <summary>True when the install is customer-hosted.</summary>
    bool IsOnPrem { get; }
}
