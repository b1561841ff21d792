/*
 * Holds trading partners in a concurrent dictionary in memory, keyed by a generated id.
 * CreateAsync assigns the id, sets the health status to "unknown" and records the UTC creation
 * time. UpdateAsync makes a partial update: it copies the stored record, replaces only the fields
 * the request gives as non-null, and stores the copy under the same id.
 */
using System.Collections.Concurrent;

namespace Belrorex.Loft.Services;

// -- DTOs --

public record CreatePartnerRequest
{
    public required string Name { get; init; }
    public string? SendingApplication { get; init; }
    public string? SendingFacility { get; init; }
    public string? ReceivingApplication { get; init; }
    public string? ReceivingFacility { get; init; }
    public string? ContactEmail { get; init; }
    public string? ContactPhone { get; init; }
}

/// <summary>
/// Every field is optional, and null means the stored value stays unchanged. This means a field
/// cannot be cleared to null through this request. The receiving application and facility cannot be
/// changed here.
/// </summary>
public record UpdatePartnerRequest
{
    public string? Name { get; init; }
    public string? SendingApplication { get; init; }
    public string? SendingFacility { get; init; }
    public string? ContactEmail { get; init; }
    public string? ContactPhone { get; init; }
}

public class InMemoryTradingPartnerService : ITradingPartnerService
{
    /// <summary>
    /// Keyed by the generated Id, not by Name, so several partners can share the same name.
    /// </summary>
    private readonly ConcurrentDictionary<string, TradingPartnerSummary> _partners = new();

    public Task<IReadOnlyList<TradingPartnerSummary>> ListAsync(CancellationToken ct = default)
    {
        // Sorted by Name into a new list, which stays fixed when the dictionary later changes.
        return Task.FromResult<IReadOnlyList<TradingPartnerSummary>>(
            _partners.Values.OrderBy(p => p.Name).ToList());
    }

    public Task<TradingPartnerSummary?> GetAsync(string id, CancellationToken ct = default)
    {
        _partners.TryGetValue(id, out var partner);
        return Task.FromResult(partner);
    }

    public Task<TradingPartnerSummary> CreateAsync(CreatePartnerRequest request, CancellationToken ct = default)
    {
        var partner = new TradingPartnerSummary
        {
            Id = Guid.NewGuid().ToString("N")[..8],
            Name = request.Name,
            SendingApplication = request.SendingApplication,
            SendingFacility = request.SendingFacility,
            ReceivingApplication = request.ReceivingApplication,
            ReceivingFacility = request.ReceivingFacility,
            ContactEmail = request.ContactEmail,
            ContactPhone = request.ContactPhone,
            HealthStatus = "unknown",
            CreatedAt = DateTime.UtcNow
        };

        // The indexer write replaces any entry that already holds the same id.
        _partners[partner.Id] = partner;
        return Task.FromResult(partner);
    }

    public Task<TradingPartnerSummary?> UpdateAsync(string id, UpdatePartnerRequest request, CancellationToken ct = default)
    {
        // An unknown id returns null and stores nothing.
        if (!_partners.TryGetValue(id, out var existing))
            return Task.FromResult<TradingPartnerSummary?>(null);

        // Records are immutable, so we create a new one with our overrides
        var updated = existing with
        {
            Name = request.Name ?? existing.Name,
            SendingApplication = request.SendingApplication ?? existing.SendingApplication,
            SendingFacility = request.SendingFacility ?? existing.SendingFacility,
            ContactEmail = request.ContactEmail ?? existing.ContactEmail,
            ContactPhone = request.ContactPhone ?? existing.ContactPhone
        };

        // Fields the request cannot touch keep their stored values, because `with` copies them
        // from the existing record. These are Id, the receiving fields, HealthStatus and
        // CreatedAt.
        _partners[id] = updated;
        return Task.FromResult<TradingPartnerSummary?>(updated);
    }

    public Task<bool> DeleteAsync(string id, CancellationToken ct = default)
    {
        return Task.FromResult(_partners.TryRemove(id, out _));
    }

    public Task<PartnerMetrics> GetMetricsAsync(string id, TimeSpan since, CancellationToken ct = default)
    {
        return Task.FromResult(new PartnerMetrics
        {
            TotalMessages = 0,
            TotalErrors = 0,
            TotalSuccesses = 0,
            ErrorRate = 0
        });
    }
}
