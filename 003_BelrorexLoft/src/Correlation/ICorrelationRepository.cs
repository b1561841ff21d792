/*
 * Declares lookup of correlated messages by patient id, account number or control id, each with an
 * optional since cutoff and a row limit, plus storing keys.
 */
using Npgsql;

namespace Belrorex.Loft.Correlation;

public interface ICorrelationRepository
{
    Task<Belrorex.Core.Result<IReadOnlyList<CorrelatedMessage>>> FindByPatientIdAsync(
        string patientId, DateTime? since, int limit, CancellationToken ct = default);

    Task<Belrorex.Core.Result<IReadOnlyList<CorrelatedMessage>>> FindByAccountNumberAsync(
        string accountNumber, DateTime? since, int limit, CancellationToken ct = default);

    Task<Belrorex.Core.Result<IReadOnlyList<CorrelatedMessage>>> FindByControlIdAsync(
        string controlId, DateTime? since, int limit, CancellationToken ct = default);

    Task<Belrorex.Core.Result> StoreCorrelationKeyAsync(
        CorrelationKey key, CancellationToken ct = default);

    /// <summary>
    /// Returns a plain bool, unlike the other members, which wrap outcomes in Result.
    /// </summary>
    Task<bool> IsHealthyAsync(CancellationToken ct = default);
}
