namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Persistence store for interface metric baselines.
/// </summary>
public interface IBaselineRepository
{
    /// <summary>
    /// Initializes the underlying database schema (idempotent).
    /// </summary>
    Task InitializeAsync(CancellationToken ct = default);

    /// <summary>
    /// Saves or overwrites a baseline for a given interface.
    /// </summary>
    Task SaveBaselineAsync(InterfaceBaseline baseline, CancellationToken ct = default);

    /// <summary>
    /// Retrieves the stored baseline for a given interface.
    /// Returns null when no baseline has been computed yet.
    /// </summary>
    Task<InterfaceBaseline?> GetBaselineAsync(string interfaceId, CancellationToken ct = default);

    /// <summary>
    /// Returns all interface identifiers that have baselines stored.
    /// </summary>
    Task<IReadOnlyList<string>> GetAllInterfaceIdsAsync(CancellationToken ct = default);

    /// <summary>
    /// Deletes the baseline for a given interface.
    /// </summary>
    Task DeleteBaselineAsync(string interfaceId, CancellationToken ct = default);
}
