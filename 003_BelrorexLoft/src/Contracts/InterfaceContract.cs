using System;
using System.Collections.Generic;
using Belrorex.Loft.Correlation;

namespace Belrorex.Loft.Contracts;

/// <summary>
/// One version of an interface, the field set every conforming message in that
/// interface is expected to carry. Not the message definition and not the mapping
/// between two interfaces, but the agreed surface of a single interface itself.
///
/// A new version is a new record; this type only offers init-only properties.
/// </summary>
public record InterfaceContract
{
    /// <summary>
    /// Which interface this contract is for, e.g. "sap-idoc/MATMAS".
    /// </summary>
    public required string InterfaceId { get; init; }

    /// <summary>
    /// Version of this interface's contract, e.g. "2025-08-release-pack-7".
    /// Opaque to Loft.
    /// </summary>
    public required string Version { get; init; }

    /// <summary>Where this contract sits in its lifecycle. See <see cref="ContractState"/>.</summary>
    public ContractState State { get; init; } = ContractState.Learning;

    /// <summary>When observation of this InterfaceId began.</summary>
    public DateTimeOffset LearningStartedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// When this contract has been proposed for review, if it has.
    /// It does not mean approval (see <see cref="LockedAt"/>, <see cref="DeprecatedAt"/>).
    /// </summary>
    public DateTimeOffset? ProposedAt { get; init; }

    /// <summary>When the contract was locked. Null until then.</summary>
    public DateTimeOffset? LockedAt { get; init; }

    /// <summary>When the contract was deprecated. Null unless state is Deprecated.</summary>
    public DateTimeOffset? DeprecatedAt { get; init; }

    /// <summary>
    /// How many conforming observations have been recorded against this contract.
    /// </summary>
    public long ObservationCount { get; init; }

    /// <summary>
    /// Observation threshold at which the contract is proposed.
    /// </summary>
    public int LearningThreshold { get; init; } = 500;

    /// <summary>
    /// When true, the contract may be proposed on its own once <see cref="LearningThreshold"/>
    /// is reached. When false, proposal waits on an explicit request.
    /// </summary>
    public bool AutoPropose { get; init; } = true;

    // ---- the contract body ----------------------------------------------------------------

    /// <summary>
    /// Per-field expectations, keyed by field position.
    /// </summary>
    public Dictionary<string, FieldProfile> Fields { get; init; } = new();

    /// <summary>
    /// Per-segment expectations, keyed by segment path.
    /// </summary>
    public Dictionary<string, SegmentExpectation> Segments { get; init; } = new();

    /// <summary>
    /// Z-segments expected in this interface.
    /// </summary>
    public List<string> ZSegments { get; init; } = new();

    // ---- the join -------------------------------------------------------------------------

    /// <summary>
    /// How observations in this interface are paired up.
    /// </summary>
    public CorrelationKeySpec Correlation { get; init; } = new();
}
