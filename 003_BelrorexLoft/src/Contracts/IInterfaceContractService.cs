/*
 * Declares the interface-contract service: lookups of the active contract or a named version,
 * creation with a learning threshold, observation intake, and lock and deprecate transitions.
 * Intake and both transitions return the contract events they produce, and listings cover one
 * interface's versions or every interface id.
 */
using Belrorex.Loft.Correlation;

namespace Belrorex.Loft.Contracts;

public interface IInterfaceContractService
{
    /// <summary>
    /// Both lookups return a nullable contract rather than a Result, so absence shows up as null.
    /// </summary>
    Task<InterfaceContract?> GetActiveAsync(string interfaceId, CancellationToken ct = default);

    Task<InterfaceContract?> GetAsync(string interfaceId, string version, CancellationToken ct = default);

    /// <param name="autoPropose">
    /// False leaves the first proposal as the learning contract's author wrote
    /// it; the threshold-crossing pass only persists the counter. Use when the
    /// author's wording is load-bearing.
    /// </param>
    Task<InterfaceContract> CreateAsync(
        string interfaceId,
        string version,
        int learningThreshold = 500,
        CorrelationKeySpec? correlation = null,
        IReadOnlyList<string>? expectedZSegments = null,
        bool autoPropose = true,
        CancellationToken ct = default);

    /// <summary>
    /// Takes field observations plus optional sets of present segments and Z-segments; either set
    /// may be null.
    /// </summary>
    Task<IReadOnlyList<ContractEvent>> ObserveAsync(
        string interfaceId,
        IReadOnlyCollection<FieldObservation> observations,
        IReadOnlyCollection<string>? segmentsPresent = null,
        IReadOnlyCollection<string>? zSegmentsPresent = null,
        CancellationToken ct = default);

    /// <summary>
    /// Lock and deprecate address a contract by interface id and version together, as every version
    /// lookup here does.
    /// </summary>
    Task<IReadOnlyList<ContractEvent>> LockAsync(string interfaceId, string version, CancellationToken ct = default);

    Task<IReadOnlyList<ContractEvent>> DeprecateAsync(string interfaceId, string version, CancellationToken ct = default);

    Task<IReadOnlyList<InterfaceContract>> ListAsync(string interfaceId, CancellationToken ct = default);

    Task<IReadOnlyList<string>> ListInterfaceIdsAsync(CancellationToken ct = default);
}
