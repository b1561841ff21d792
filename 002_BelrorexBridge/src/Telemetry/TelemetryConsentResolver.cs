using Belrorex.Core.Common.Types;

namespace Belrorex.Bridge.Telemetry;

/// <summary>
/// Telemetry needs a forwarding sink; then the user's explicit choice decides, and without one only
/// the Paid tier is on by default (the same default as the Loft consent manager).
/// </summary>
public sealed class TelemetryConsentResolver : ITelemetryConsentResolver
{
    /// <inheritdoc />
    public bool IsEnabled(TelemetryConsentInputs inputs) =>
        inputs.SinkConfigured && (inputs.UserOptIn ?? inputs.Tier == SubscriptionTier.Paid);
}
