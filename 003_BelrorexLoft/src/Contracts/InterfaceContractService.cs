/*
 * Manages versioned interface contracts by reading and writing them through the injected store and
 * handing each lifecycle change to the static state machine. Reads pick one version per interface
 * as active by state rank and timestamp; observation always targets that active version, while
 * lock and deprecate target a named version. Each mutating call loads the current record, gets
 * back a new record plus the events the transition raised, and persists the new record. The
 * service keeps no state of its own between calls, so every method works from what the store
 * returns at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Correlation;

namespace Belrorex.Loft.Contracts;

/// <summary>
/// Store-backed implementation of <see cref="IInterfaceContractService"/>.
/// Persistence is delegated to the injected <see cref="IContractStore"/>; lifecycle
/// transitions go through <see cref="InterfaceContractStateMachine"/>.
/// </summary>
public sealed class InterfaceContractService : IInterfaceContractService
{
    private readonly IContractStore _store;
    private readonly ILogger<InterfaceContractService> _logger;

    public InterfaceContractService(IContractStore store, ILogger<InterfaceContractService> logger)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc/>
    public async Task<InterfaceContract?> GetActiveAsync(string interfaceId, CancellationToken ct = default)
    {
        // Old versions are kept, not deleted. The one to observe against is chosen by
        // state rank (locked, then proposed, then learning, then deprecated), newest first.
        var versions = await _store.ListAsync(interfaceId, ct);
        // Example: a Locked v1 beats a newer Learning v2 because rank 3 outranks 1; between two
        // Locked versions the later LockedAt wins. The date falls back from LockedAt to ProposedAt
        // to LearningStartedAt. An empty list yields null.
        return versions
            .OrderByDescending(c => RankState(c.State))
            .ThenByDescending(c => c.LockedAt ?? c.ProposedAt ?? c.LearningStartedAt)
            .FirstOrDefault();
    }

    /// <inheritdoc/>
    public Task<InterfaceContract?> GetAsync(string interfaceId, string version, CancellationToken ct = default)
        => _store.GetAsync(interfaceId, version, ct);

    /// <inheritdoc/>
    public async Task<InterfaceContract> CreateAsync(string interfaceId, string version,
        int learningThreshold = 500,
        CorrelationKeySpec? correlation = null,
        IReadOnlyList<string>? expectedZSegments = null,
        bool autoPropose = true,
        CancellationToken ct = default)
    {
        // Create is idempotent per interface and version: if the pair already exists, it is
        // returned unchanged and the threshold, correlation, Z-segment and auto-propose arguments
        // are ignored.
        var existing = await _store.GetAsync(interfaceId, version, ct);
        if (existing is not null)
            return existing;

        // The expected Z-segments are copied into a new list, so later changes to the caller's
        // collection do not reach the saved contract.
        var contract = new InterfaceContract
        {
            InterfaceId       = interfaceId,
            Version           = version,
            LearningThreshold = learningThreshold,
            AutoPropose       = autoPropose,
            Correlation       = correlation ?? new CorrelationKeySpec(),
            ZSegments         = expectedZSegments is null ? new List<string>() : new List<string>(expectedZSegments),
        };

        await _store.SaveAsync(contract, ct);
        return contract;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<ContractEvent>> ObserveAsync(
        string interfaceId,
        IReadOnlyCollection<FieldObservation> observations,
        IReadOnlyCollection<string>? segmentsPresent = null,
        IReadOnlyCollection<string>? zSegmentsPresent = null,
        CancellationToken ct = default)
    {
        // With no version stored for this interface, nothing is saved and no events are returned.
        var current = await GetActiveAsync(interfaceId, ct);
        if (current is null)
        {
            _logger.LogDebug("No active contract for {Interface}; observation ignored", interfaceId);
            return Array.Empty<ContractEvent>();
        }

        // The batch is applied first and the proposal check runs on the result, so a batch that
        // reaches the threshold can yield a proposal in the same call.
        var (observed, events) = InterfaceContractStateMachine.TryPropose(
            InterfaceContractStateMachine.ObserveConforming(current, observations, segmentsPresent, zSegmentsPresent));

        // The observed record is saved even when no events were raised, since the observation
        // itself changed it.
        await _store.SaveAsync(observed, ct);
        return events;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<ContractEvent>> LockAsync(string interfaceId, string version,
        CancellationToken ct = default)
    {
        var contract = await _store.GetAsync(interfaceId, version, ct);
        if (contract is null)
            return Array.Empty<ContractEvent>();

        var (locked, events) = InterfaceContractStateMachine.Lock(contract);

        // The store is written only when the transition raised an event, so a lock that changes
        // nothing leaves the stored record untouched. An unknown version also returns an empty
        // list, making the two cases look the same to the caller.
        if (events.Count > 0)
            await _store.SaveAsync(locked, ct);

        return events;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<ContractEvent>> DeprecateAsync(string interfaceId, string version,
        CancellationToken ct = default)
    {
        var contract = await _store.GetAsync(interfaceId, version, ct);
        if (contract is null)
            return Array.Empty<ContractEvent>();

        var (deprecated, events) = InterfaceContractStateMachine.Deprecate(contract);

        // As with Lock, only a transition that raised an event is persisted.
        if (events.Count > 0)
            await _store.SaveAsync(deprecated, ct);

        return events;
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<InterfaceContract>> ListAsync(string interfaceId, CancellationToken ct = default)
        => _store.ListAsync(interfaceId, ct);

    /// <inheritdoc/>
    public Task<IReadOnlyList<string>> ListInterfaceIdsAsync(CancellationToken ct = default)
        => _store.ListInterfaceIdsAsync(ct);

    // Locked ranks highest, then proposed, then learning, then deprecated.
    private static int RankState(ContractState s) => s switch
    {
        ContractState.Locked => 3,
        ContractState.Proposed => 2,
        ContractState.Learning => 1,
        ContractState.Deprecated => 0,
        _ => -1,
    };
}
