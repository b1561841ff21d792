/*
 * Shared types at the collection boundary: a clock that reports UTC time and stamps observations,
 * plus enums for backpressure, clock skew, observation origin, tag cardinality and tag refusal
 * reasons.
 */
namespace Belrorex.Loft.Collection;

public interface ICollectionClock
{
    DateTimeOffset UtcNow { get; }
    ObservationTimestamps Stamp(DateTimeOffset observedAt);
    ObservationTimestamps StampNow();
}

public enum BackpressureMode
{
    DropOldest,
    DropNewest
}

public enum ClockSkewClass
{
    Aligned,
    Late,
    Excessive,
    Ahead
}

public enum ObservationOrigin
{
    InterfaceEvent,
    HostMetric,
    EndpointCheck,
    LogRecord,
    Span,
    ChangeMarker
}

public enum TagCardinalityClass
{
    Fixed,
    Bounded,
    Churning
}

public enum TagRefusalReason
{
    UnknownKey,
    RefusedKey,
    MissingRequiredKey,
    MalformedValue,
    ContentShapedValue,
    CardinalityCeilingExceeded
}
