namespace Belrorex.Loft.Partners;

/// <summary>
/// Storage interface for trading partner persistence.
/// </summary>
/// <remarks>
/// THREAD-SAFETY: Implementations MUST be thread-safe for concurrent access without external synchronization.
/// </remarks>
public interface ITradingPartnerRepository : IDisposable
{
    /// <summary>
    /// Creates the schema when it is missing, and must be called before any other member.
    /// </summary>
    Task InitializeAsync();

    Task CreateAsync(TradingPartner partner, CancellationToken ct = default);
    Task UpdateAsync(TradingPartner partner, CancellationToken ct = default);
    Task<TradingPartner?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// sendingFacility may be null, so a partner can match on the sending application alone.
    /// </summary>
    Task<TradingPartner?> FindBySendingFieldsAsync(string sendingApplication, string? sendingFacility, CancellationToken ct = default);
    Task<IReadOnlyList<TradingPartner>> GetAllAsync(CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Counts one message for the partner and sets isError when it failed. The counts feed the
    /// per-partner buckets that health reads.
    /// </summary>
    Task RecordPartnerMessageAsync(Guid partnerId, bool isError, CancellationToken ct = default);
    Task<IReadOnlyList<PartnerMetricsBucket>> GetPartnerMetricsAsync(Guid partnerId, TimeSpan window, CancellationToken ct = default);
}
