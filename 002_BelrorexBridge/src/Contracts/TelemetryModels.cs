namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Wire shape for POST /api/telemetry/v1/events. All fields except Event
/// and DistinctId are optional.
/// </summary>
public record TelemetryEventRequest {
    /// <summary>Event name.</summary>
    public required string Event { get; init; }
    /// <summary>Client-supplied distinct identifier.</summary>
    public required string DistinctId { get; init; }
    /// <summary>User opt-in flag.</summary>
    public bool? UserOptIn { get; init; }
    /// <summary>Client-minted event identifier.</summary>
    public Guid? EventId { get; init; }
    /// <summary>Client-side timestamp of the event.</summary>
    public DateTimeOffset? OccurredAt { get; init; }
    /// <summary>Workspace scoping.</summary>
    public Guid? WorkspaceId { get; init; }
    /// <summary>Additional typed property values, keyed by property name.</summary>
    public IReadOnlyDictionary<string, TelemetryPropertyDto>? Properties { get; init; }
}

/// <summary>
/// Polymorphic property value.
/// </summary>
public record TelemetryPropertyDto {
    /// <summary>Discriminator naming which typed value slot is set.</summary>
    public required string Kind { get; init; }
    /// <summary>String property value.</summary>
    public string? StringValue { get; init; }
    /// <summary>Numeric property value.</summary>
    public long? NumberValue { get; init; }
    /// <summary>Boolean property value.</summary>
    public bool? BoolValue { get; init; }
}

/// <summary>
/// Response shape from POST /api/telemetry/v1/events.
/// </summary>
public record TelemetryEventResponse {
    /// <summary>
    /// Required, so every response states how the submission was handled. It is a plain string
    /// rather than an enum, so this type does not fix the set of possible values.
    /// </summary>
    public required string Disposition { get; init; }
}
