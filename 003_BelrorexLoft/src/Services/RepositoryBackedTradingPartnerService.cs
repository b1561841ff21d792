/*
 * Adapts trading partner records from a repository into summary and metrics views, joining each
 * partner with its health figures over the last 24 hours. List, get and update read health from
 * the health service and pass it with the partner into ToSummary. Create passes no health, so a
 * new partner shows as "unknown" with zero counts. Every method that takes a string id parses it
 * as a Guid first and treats an unparsable id the same as a missing partner: null, false or empty
 * metrics.
 */
using Belrorex.Loft.Partners;
using System.Linq;

namespace Belrorex.Loft.Services;

/// <summary>
/// Repository-backed implementation of trading partner service.
/// </summary>
public class RepositoryBackedTradingPartnerService : ITradingPartnerService
{
    private readonly ITradingPartnerRepository _repository;
    private readonly ITradingPartnerHealthService _healthService;

    public RepositoryBackedTradingPartnerService(
        ITradingPartnerRepository repository,
        ITradingPartnerHealthService healthService)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _healthService = healthService ?? throw new ArgumentNullException(nameof(healthService));
    }

    public async Task<IReadOnlyList<TradingPartnerSummary>> ListAsync(CancellationToken ct = default)
    {
        // Partners and health come from two separate calls, so a partner with no health entry
        // still appears and gets an "unknown" status from ToSummary.
        var partners = await _repository.GetAllAsync(ct);
        var since = TimeSpan.FromHours(24);
        var healthData = await _healthService.GetAllHealthAsync(since, ct);
        // Health entries must have distinct PartnerId values, since ToDictionary throws on a
        // duplicate key.
        var healthByPartner = healthData.ToDictionary(h => h.PartnerId);

        return partners.Select(p => ToSummary(p, healthByPartner.GetValueOrDefault(p.Id))).ToList();
    }

    public async Task<TradingPartnerSummary?> GetAsync(string id, CancellationToken ct = default)
    {
        if (!Guid.TryParse(id, out var guid)) return null;

        var partner = await _repository.GetByIdAsync(guid, ct);
        if (partner == null) return null;

        var health = await _healthService.GetHealthAsync(guid, TimeSpan.FromHours(24), ct);
        return ToSummary(partner, health);
    }

    public async Task<TradingPartnerSummary> CreateAsync(CreatePartnerRequest request, CancellationToken ct = default)
    {
        var partner = new TradingPartner
        {
            Id = Guid.NewGuid(),
            Name = request.Name,
            SendingApplication = request.SendingApplication ?? string.Empty,
            SendingFacility = request.SendingFacility ?? string.Empty,
            ReceivingApplication = request.ReceivingApplication,
            ReceivingFacility = request.ReceivingFacility,
            PrimaryContact = (request.ContactEmail != null || request.ContactPhone != null)
                ? new TradingPartnerContact(request.Name, request.ContactEmail, request.ContactPhone, null, null)
                : null,
            AutoDetected = false,
            CreatedAt = DateTimeOffset.UtcNow,
            UpdatedAt = DateTimeOffset.UtcNow
        };

        await _repository.CreateAsync(partner, ct);
        return ToSummary(partner, null);
    }

    public async Task<TradingPartnerSummary?> UpdateAsync(string id, UpdatePartnerRequest request, CancellationToken ct = default)
    {
        if (!Guid.TryParse(id, out var guid)) return null;

        var existing = await _repository.GetByIdAsync(guid, ct);
        if (existing == null) return null;

        // A null request field keeps the stored value. Receiving application and facility cannot
        // be changed here.
        var updated = existing with
        {
            Name = request.Name ?? existing.Name,
            SendingApplication = request.SendingApplication ?? existing.SendingApplication,
            SendingFacility = request.SendingFacility ?? existing.SendingFacility,
            PrimaryContact = (request.ContactEmail != null || request.ContactPhone != null)
                ? new TradingPartnerContact(
                    request.Name ?? existing.Name,
                    request.ContactEmail ?? existing.PrimaryContact?.Email,
                    request.ContactPhone ?? existing.PrimaryContact?.Phone,
                    existing.PrimaryContact?.SlackChannel,
                    existing.PrimaryContact?.EscalationNotes)
                : existing.PrimaryContact,
            UpdatedAt = DateTimeOffset.UtcNow
        };

        await _repository.UpdateAsync(updated, ct);
        var health = await _healthService.GetHealthAsync(guid, TimeSpan.FromHours(24), ct);
        return ToSummary(updated, health);
    }

    public async Task<bool> DeleteAsync(string id, CancellationToken ct = default)
    {
        if (!Guid.TryParse(id, out var guid)) return false;

        // Looking the partner up first lets an unknown id return false instead of calling delete.
        var existing = await _repository.GetByIdAsync(guid, ct);
        if (existing == null) return false;

        await _repository.DeleteAsync(guid, ct);
        return true;
    }

    public async Task<PartnerMetrics> GetMetricsAsync(string id, TimeSpan since, CancellationToken ct = default)
    {
        if (!Guid.TryParse(id, out var guid))
            return new PartnerMetrics();

        var buckets = await _repository.GetPartnerMetricsAsync(guid, since, ct);

        var totalMessages = buckets.Sum(b => b.MessagesProcessed);
        var totalErrors = buckets.Sum(b => b.Errors);
        var totalSuccesses = buckets.Sum(b => b.Successes);
        // The error rate is a percentage, for example 5 errors in 200 messages gives 2.5. It is
        // zero when there are no messages, which avoids dividing by zero.
        var errorRate = totalMessages > 0 ? (double)totalErrors / totalMessages * 100 : 0;
        // This picks the latest bucket timestamp. With no timestamps, FirstOrDefault yields
        // default DateTime, which is then mapped to null below.
        var lastMessageAt = buckets
            .Where(b => b.LastMessageAt.HasValue)
            .OrderByDescending(b => b.LastMessageAt)
            .Select(b => b.LastMessageAt!.Value.DateTime)
            .FirstOrDefault();

        return new PartnerMetrics
        {
            TotalMessages = totalMessages,
            TotalErrors = totalErrors,
            TotalSuccesses = totalSuccesses,
            ErrorRate = errorRate,
            LastMessageAt = lastMessageAt == default ? null : lastMessageAt,
            HourlyBreakdown = buckets.Select(b => new HourlyPartnerBucket
            {
                Hour = DateTime.TryParse(b.HourBucket, out var dt) ? dt : DateTime.UtcNow,
                Messages = b.MessagesProcessed,
                Errors = b.Errors
            }).ToList()
        };
    }

    /// <summary>
    /// The health status becomes the lowercase enum name, or "unknown" when there is no health
    /// data. Numeric health fields fall back to zero, and offsets are dropped by taking DateTime.
    /// </summary>
    private static TradingPartnerSummary ToSummary(TradingPartner partner, TradingPartnerHealth? health)
    {
        return new TradingPartnerSummary
        {
            Id = partner.Id.ToString(),
            Name = partner.Name,
            SendingApplication = partner.SendingApplication,
            SendingFacility = partner.SendingFacility,
            ReceivingApplication = partner.ReceivingApplication,
            ReceivingFacility = partner.ReceivingFacility,
            ContactEmail = partner.PrimaryContact?.Email,
            ContactPhone = partner.PrimaryContact?.Phone,
            HealthStatus = health?.Status.ToString().ToLowerInvariant() ?? "unknown",
            ErrorRate = health?.ErrorRate ?? 0,
            TotalMessages = health?.TotalMessages ?? 0,
            LastMessageAt = health?.LastMessageAt?.DateTime,
            CreatedAt = partner.CreatedAt.DateTime,
            AutoDetected = partner.AutoDetected
        };
    }
}
