using Belrorex.Core.Common.Types;

namespace Belrorex.Bridge.Telemetry;

/// <summary>
/// What a telemetry consent decision is made from.
/// </summary>
/// <param name="Tier">The caller's tier, resolved server-side.</param>
/// <param name="UserOptIn">The user's explicit choice; null when they made none.</param>
/// <param name="SinkConfigured">Whether any sink forwards events.</param>
public sealed record TelemetryConsentInputs(SubscriptionTier Tier, bool? UserOptIn, bool SinkConfigured);
