/*
 * Advances an interface contract through Learning, Proposed, Locked and Deprecated without
 * changing the contract passed in: each method builds a copy with a `with` expression and returns
 * it. ObserveConforming accumulates field, segment and Z-segment statistics only while the
 * contract is in Learning. TryPropose moves it to Proposed once ObservationCount reaches
 * LearningThreshold and AutoPropose is set. Lock and Deprecate are explicit transitions. Each
 * transition method returns its events next to the new contract, and the event list is empty when
 * nothing changed.
 */
namespace Belrorex.Loft.Contracts;

/// <summary>
/// Pure state-machine extensions for <see cref="InterfaceContract"/>.
/// Methods return new instances; callers persist + emit.
/// </summary>
public static class InterfaceContractStateMachine
{
    /// <summary>
    /// Observe a successful (conforming) delivery. No-op once the
    /// contract is Proposed/Locked/Deprecated — those states' field
    /// schemas stay frozen so subsequent deliveries don't shift the
    /// surface teams agreed to keep.
    /// </summary>
    public static InterfaceContract ObserveConforming(
        InterfaceContract contract,
        IReadOnlyCollection<FieldObservation> observations,
        IReadOnlyCollection<string>? segmentsPresent = null,
        IReadOnlyCollection<string>? zSegmentsPresent = null)
    {
        if (contract.State != ContractState.Learning) return contract;
        var nextCount = contract.ObservationCount + 1;
        // The dictionary is copied so the caller's contract keeps its old Fields, and each touched
        // path gets a new FieldProfile rather than an edited one.
        var nextFields = new Dictionary<string, FieldProfile>(contract.Fields);
        foreach (var obs in observations)
        {
            // For a new path, existing stays null and both counts start at zero. A first populated
            // observation yields PopulatedCount 1 and ObservedCount 1, while an empty one yields 0
            // and 1. A path repeated within one call is counted once per repeat.
            nextFields.TryGetValue(obs.Path, out var existing);
            var nextPopulated = (existing?.PopulatedCount ?? 0) + (obs.Populated ? 1 : 0);
            var nextObserved = (existing?.ObservedCount ?? 0) + 1;
            var nextSamples = UpdateSamples(existing?.Samples, obs);
            // FormatRegex is never derived here; any value already on the profile is carried
            // forward unchanged.
            nextFields[obs.Path] = new FieldProfile
            {
                Path = obs.Path,
                PopulatedCount = nextPopulated,
                ObservedCount = nextObserved,
                Samples = nextSamples.ToList(),
                FormatRegex = existing?.FormatRegex,
            };
        }
        var nextSegments = new Dictionary<string, SegmentExpectation>(contract.Segments);
        if (segmentsPresent != null)
        {
            foreach (var seg in segmentsPresent)
            {
                // Required, MinOccurrences and MaxOccurrences from an earlier profile are kept. A
                // newly seen segment gets the open range 0 to int.MaxValue, and ObservedCount
                // rises once for each entry in segmentsPresent.
                nextSegments.TryGetValue(seg, out var existing);
                nextSegments[seg] = new SegmentExpectation
                {
                    Segment = seg,
                    Required = existing?.Required ?? false,
                    MinOccurrences = existing?.MinOccurrences ?? 0,
                    MaxOccurrences = existing?.MaxOccurrences ?? int.MaxValue,
                    ObservedCount = (existing?.ObservedCount ?? 0) + 1,
                };
            }
        }
        var nextZ = contract.ZSegments.ToList();
        if (zSegmentsPresent != null)
        {
            foreach (var z in zSegmentsPresent)
            {
                // Duplicates are matched case-insensitively, so "ZPI" and "zpi" are stored once,
                // under whichever spelling was seen first.
                if (!nextZ.Contains(z, StringComparer.OrdinalIgnoreCase)) nextZ.Add(z);
            }
        }
        return contract with
        {
            ObservationCount = nextCount,
            Fields = nextFields,
            Segments = nextSegments,
            ZSegments = nextZ,
        };
    }

    /// <summary>
    /// Try to propose a contract based on observed traffic. Idempotent
    /// — replaying with an already-Proposed contract returns it
    /// unchanged and emits nothing.
    /// </summary>
    public static (InterfaceContract Contract, IReadOnlyList<ContractEvent> Events) TryPropose(
        InterfaceContract contract, DateTimeOffset? now = null)
    {
        if (contract.State != ContractState.Learning)
            return (contract, Array.Empty<ContractEvent>());
        if (!contract.AutoPropose)
            return (contract, Array.Empty<ContractEvent>());
        // With the default threshold of 500, a count of 499 stays in Learning and a count of 500
        // proposes. The event records that count.
        if (contract.ObservationCount < contract.LearningThreshold)
            return (contract, Array.Empty<ContractEvent>());
        var ts = now ?? DateTimeOffset.UtcNow;
        var next = contract with
        {
            State = ContractState.Proposed,
            ProposedAt = ts,
        };
        return (next, new[]
        {
            new ContractProposedEvent(contract.InterfaceId, contract.Version, ts, contract.ObservationCount),
        });
    }

    /// <summary>Locked is human-promoted; idempotent from already-Locked.</summary>
    public static (InterfaceContract Contract, IReadOnlyList<ContractEvent> Events) Lock(
        InterfaceContract contract, DateTimeOffset? now = null)
    {
        // Only Proposed can be locked, so calls on Learning, Locked or Deprecated contracts return
        // them unchanged with no event.
        if (contract.State != ContractState.Proposed)
            return (contract, Array.Empty<ContractEvent>());
        var ts = now ?? DateTimeOffset.UtcNow;
        var next = contract with { State = ContractState.Locked, LockedAt = ts };
        return (next, new ContractEvent[]
        {
            new ContractLockedEvent(contract.InterfaceId, contract.Version, ts),
        });
    }

    /// <summary>Move to Deprecated; no auto-replacement. Idempotent.</summary>
    public static (InterfaceContract Contract, IReadOnlyList<ContractEvent> Events) Deprecate(
        InterfaceContract contract, DateTimeOffset? now = null)
    {
        // A contract still in Learning cannot be deprecated here; it must be proposed first.
        if (contract.State is not (ContractState.Locked or ContractState.Proposed))
            return (contract, Array.Empty<ContractEvent>());
        var ts = now ?? DateTimeOffset.UtcNow;
        var next = contract with { State = ContractState.Deprecated, DeprecatedAt = ts };
        return (next, new ContractEvent[]
        {
            new ContractDeprecatedEvent(contract.InterfaceId, contract.Version, ts),
        });
    }

    private static List<string> UpdateSamples(IReadOnlyList<string>? existing, FieldObservation obs)
    {
        // Unpopulated or empty values are not sampled, but the existing list is still copied into
        // a new one.
        if (!obs.Populated || string.IsNullOrEmpty(obs.Value))
            return existing?.ToList() ?? new List<string>();
        var samples = existing?.ToList() ?? new List<string>();
        // Once 16 distinct values are held, later new values are dropped. Comparison is ordinal,
        // so values differing only in case count as separate samples.
        if (samples.Count >= SampleCap) return samples; // bounded
        if (!samples.Contains(obs.Value, StringComparer.Ordinal)) samples.Add(obs.Value);
        return samples;
    }

    /// <summary>Bound on per-field sample values (first-seen values kept).</summary>
    private const int SampleCap = 16;
}
