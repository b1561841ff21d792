/*
 * Contract for creating, reading, updating and deleting trading partners by string id, plus
 * per-partner metrics over a look-back span.
 */
namespace Belrorex.Loft.Services;

public interface ITradingPartnerService
{
    Task<IReadOnlyList<TradingPartnerSummary>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// Get, Update and GetMetrics return nullable values, so an unknown id can come back as null.
    /// </summary>
    Task<TradingPartnerSummary?> GetAsync(string id, CancellationToken ct = default);
    Task<TradingPartnerSummary> CreateAsync(CreatePartnerRequest request, CancellationToken ct = default);
    Task<TradingPartnerSummary?> UpdateAsync(string id, UpdatePartnerRequest request, CancellationToken ct = default);
    Task<bool> DeleteAsync(string id, CancellationToken ct = default);
    Task<PartnerMetrics?> GetMetricsAsync(string id, TimeSpan since, CancellationToken ct = default);
}
