using System;

namespace Belrorex.Loft.Contracts;

/// <summary>
/// Base of the contract lifecycle events. Interface scope: every event names the
/// interface and the contract version it concerns.
/// </summary>
public abstract record ContractEvent(string InterfaceId, string Version, DateTimeOffset At);

/// <summary>The contract has been proposed, awaiting review before lock.</summary>
public sealed record ContractProposedEvent(
    string InterfaceId,
    string Version,
    DateTimeOffset At,
    long ObservationCount) : ContractEvent(InterfaceId, Version, At);

/// <summary>
/// The contract has been locked.
/// </summary>
public sealed record ContractLockedEvent(
    string InterfaceId,
    string Version,
    DateTimeOffset At) : ContractEvent(InterfaceId, Version, At);

/// <summary>
/// A contract version has been retired.
/// </summary>
public sealed record ContractDeprecatedEvent(
    string InterfaceId,
    string Version,
    DateTimeOffset At) : ContractEvent(InterfaceId, Version, At);
