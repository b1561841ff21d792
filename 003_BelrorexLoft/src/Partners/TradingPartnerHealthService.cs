/*
 * Builds health summaries for trading partners from the metric rows the repository returns for a
 * time window. It totals messages and errors across the rows, derives an error percentage and the
 * time since the newest message, then classifies status and collects SLA breach texts. A partner
 * id with no stored partner yields an Unknown placeholder named "Unknown" with zero counts.
 */
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Partners;

public class TradingPartnerHealthService : ITradingPartnerHealthService
{
    private readonly ITradingPartnerRepository _repository;
    private readonly ILogger<TradingPartnerHealthService> _logger;

    /// <summary>
    /// Threshold for Degraded, used only when a partner has no SLA.
    /// </summary>
    private const double DefaultMaxErrorRatePercent = 5.0;
    /// <summary>
    /// Error rate above which a partner is Down, whatever its SLA allows.
    /// </summary>
    private const double DownErrorRateThreshold = 20.0;

    public TradingPartnerHealthService(
        ITradingPartnerRepository repository,
        ILogger<TradingPartnerHealthService> logger)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<TradingPartnerHealth> GetHealthAsync(Guid partnerId, TimeSpan window, CancellationToken ct)
    {
        var partner = await _repository.GetByIdAsync(partnerId, ct);
        if (partner == null)
        {
            return new TradingPartnerHealth(
                partnerId, "Unknown", 0, 0, 0.0, null, null, HealthStatus.Unknown, Array.Empty<string>());
        }

        return await ComputeHealthAsync(partner, window, ct);
    }

    public async Task<IReadOnlyList<TradingPartnerHealth>> GetAllHealthAsync(TimeSpan window, CancellationToken ct)
    {
        var partners = await _repository.GetAllAsync(ct);
        var results = new List<TradingPartnerHealth>();

        foreach (var partner in partners)
        {
            // Awaited one at a time, so the metrics queries run in series, in the order the
            // repository returns the partners.
            results.Add(await ComputeHealthAsync(partner, window, ct));
        }

        return results.AsReadOnly();
    }

    private async Task<TradingPartnerHealth> ComputeHealthAsync(
        TradingPartner partner, TimeSpan window, CancellationToken ct)
    {
        var metrics = await _repository.GetPartnerMetricsAsync(partner.Id, window, ct);

        long totalMessages = metrics.Sum(m => m.MessagesProcessed);
        long totalErrors = metrics.Sum(m => m.Errors);
        // For example, 3 errors out of 60 messages gives 5.0. Zero messages gives 0 instead of
        // dividing by zero.
        double errorRate = totalMessages > 0 ? ((double)totalErrors / totalMessages) * 100.0 : 0.0;

        var latestMessageAt = metrics
            .Where(m => m.LastMessageAt.HasValue)
            .OrderByDescending(m => m.LastMessageAt)
            .Select(m => m.LastMessageAt)
            .FirstOrDefault();

        TimeSpan? silenceDuration = latestMessageAt.HasValue
            ? DateTimeOffset.UtcNow - latestMessageAt.Value
            : null;

        var status = DetermineStatus(partner, totalMessages, errorRate, silenceDuration);

        var breachReasons = new List<string>();
        // Breach reasons are listed only when an SLA exists and there was traffic, so a partner
        // with zero messages gets none.
        if (partner.Sla != null && totalMessages > 0)
        {
            if (errorRate > partner.Sla.MaxErrorRatePercent)
                breachReasons.Add($"Error rate {errorRate:F1}% exceeds SLA maximum {partner.Sla.MaxErrorRatePercent}%");
            if (silenceDuration.HasValue && silenceDuration.Value > partner.Sla.MaxSilenceDuration)
                breachReasons.Add($"Silence duration {silenceDuration.Value.TotalMinutes:F0}m exceeds SLA maximum {partner.Sla.MaxSilenceDuration.TotalMinutes:F0}m");
        }

        return new TradingPartnerHealth(
            partner.Id, partner.Name, totalMessages, totalErrors, errorRate,
            latestMessageAt, silenceDuration, status, breachReasons.AsReadOnly());
    }

    private static HealthStatus DetermineStatus(
        TradingPartner partner, long totalMessages, double errorRate, TimeSpan? silenceDuration)
    {
        // Zero traffic returns Unknown before any other check, so neither silence nor SLA can mark
        // such a partner Down.
        if (totalMessages == 0)
            return HealthStatus.Unknown;

        double maxErrorRate = partner.Sla?.MaxErrorRatePercent ?? DefaultMaxErrorRatePercent;

        // Down is checked before Degraded. With an SLA maximum of 30%, a 25% rate is still Down
        // because the fixed 20% limit comes first.
        if (errorRate > DownErrorRateThreshold)
            return HealthStatus.Down;

        // Silence only counts when the partner has an SLA defining its maximum.
        if (partner.Sla != null && silenceDuration.HasValue && silenceDuration.Value > partner.Sla.MaxSilenceDuration)
            return HealthStatus.Down;

        // The comparison is strict: with no SLA, 6% is Degraded while exactly 5% stays Healthy.
        if (errorRate > maxErrorRate)
            return HealthStatus.Degraded;

        return HealthStatus.Healthy;
    }
}
