/*
 * Contract for trading partners identified by a string id: list, fetch, create, partially update
 * and delete them, plus message metrics for a time span. GetAsync and UpdateAsync return nullable
 * results, so a missing id can be reported without an exception.
 */
namespace Belrorex.Loft.Services;

// -- Interfaces --

/// <summary>
/// CRUD + lookup for trading partners.
/// </summary>
public interface ITradingPartnerService
{
    Task<IReadOnlyList<TradingPartnerSummary>> ListAsync(CancellationToken ct = default);
    Task<TradingPartnerSummary?> GetAsync(string id, CancellationToken ct = default);
    Task<TradingPartnerSummary> CreateAsync(CreatePartnerRequest request, CancellationToken ct = default);
    Task<TradingPartnerSummary?> UpdateAsync(string id, UpdatePartnerRequest request, CancellationToken ct = default);
    Task<bool> DeleteAsync(string id, CancellationToken ct = default);
    Task<PartnerMetrics> GetMetricsAsync(string id, TimeSpan since, CancellationToken ct = default);
}
