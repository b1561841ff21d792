namespace Belrorex.Loft.Partners;

/// <summary>
/// Health summary for a TradingPartner.
/// </summary>
public record TradingPartnerHealth(
    Guid PartnerId,
    string PartnerName,
    long TotalMessages,
    long TotalErrors,
    double ErrorRate,
    DateTimeOffset? LastMessageAt,
    TimeSpan? SilenceDuration,
    HealthStatus Status,
    IReadOnlyList<string> ActiveAlerts
);

/// <summary>
/// SLA configuration for a TradingPartner.
/// </summary>
public record TradingPartnerSla(
    long ExpectedDailyVolumeMin,
    long ExpectedDailyVolumeMax,
    double MaxErrorRatePercent,
    TimeSpan MaxSilenceDuration,
    TimeSpan ResponseTimeSla
);
