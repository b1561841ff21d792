/*
 * Carries operator requests about alerts as immutable records. AlertSavedViewCommand names a set
 * of filter criteria to store, and AlertBulkCommand names one action to apply to a list of
 * targets. Optional members stay null unless they are set, except the defaulted visibility and
 * actor.
 */
namespace Belrorex.Bridge.Contracts;

public record AlertSavedViewCommand
{
    public required string Name { get; init; }

    public string? Visibility { get; init; } = "Private";

    /// <summary>
    /// Filled with "local-operator" unless an initializer sets it, even to null.
    /// </summary>
    public string? ActorId { get; init; } = "local-operator";

    public string? Search { get; init; }

    public string? Status { get; init; }

    public string? Severity { get; init; }

    public string? AlertClass { get; init; }

    public string? AlertKind { get; init; }

    public string? InterfaceId { get; init; }

    public string? InterfaceIdPrefix { get; init; }

    public string? OwnerId { get; init; }

    public bool? Acknowledged { get; init; }

    public DateTime? From { get; init; }

    public DateTime? To { get; init; }

    public int? Limit { get; init; }
}

public record AlertBulkCommand
{
    public required string Action { get; init; }

    public string? ActorId { get; init; } = "local-operator";

    /// <summary>
    /// Defaults to an empty array, so a command built without targets holds none rather than null.
    /// </summary>
    public IReadOnlyList<AlertBulkTarget> Targets { get; init; } = Array.Empty<AlertBulkTarget>();

    public string? UserId { get; init; }

    public string? DisplayName { get; init; }

    public string? Email { get; init; }

    public string? Reason { get; init; }

    public DateTime? ExpiresAt { get; init; }

    public string? Scope { get; init; }
}
