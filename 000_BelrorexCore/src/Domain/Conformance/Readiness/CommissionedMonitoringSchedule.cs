namespace Belrorex.Core.Domain.Conformance.Readiness;

/// <summary>
/// The re-check cadence and budget a commissioned artifact declares.
/// </summary>
public sealed record CommissionedMonitoringSchedule
{
    /// <summary>Minutes between checks.</summary>
    public required int CheckIntervalMinutes { get; init; }

    /// <summary>The most checks allowed in any 24 hours.</summary>
    public required int MaxChecksPerDay { get; init; }

    /// <summary>How long one request may take, in seconds.</summary>
    public required int RequestTimeoutSeconds { get; init; }
}
