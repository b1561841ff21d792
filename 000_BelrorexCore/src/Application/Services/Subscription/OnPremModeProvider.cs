using Belrorex.Core.Application.Interfaces.Subscription;

namespace Belrorex.Core.Application.Services.Subscription;

/// <summary>
/// <see cref="IOnPremModeProvider"/> from the <c>BELROREX_ON_PREM</c> environment variable ("true" in any case).
/// </summary>
public sealed class OnPremModeProvider : IOnPremModeProvider
{
    /// <inheritdoc />
    public bool IsOnPrem =>
        string.Equals(Environment.GetEnvironmentVariable("BELROREX_ON_PREM"), "true", StringComparison.OrdinalIgnoreCase);
}
