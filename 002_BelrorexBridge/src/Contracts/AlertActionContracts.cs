/*
 * Records that carry an alert's original message and validation errors, plus the commands that act
 * on an alert. Every command derives from AlertVersionCommand, so each one carries an expected
 * version and an actor id.
 */
namespace Belrorex.Bridge.Contracts;

public record AlertDetailsPayload
{
    public required string OriginalMessage { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a payload built without errors still has a non-null list.
    /// </summary>
    public List<AlertValidationError> ValidationErrors { get; init; } = [];
}

public record AlertValidationError
{
    public required string Location { get; init; }
    public required string Severity { get; init; }
    public required string Message { get; init; }
    public required string RuleId { get; init; }
}

public record AlertVersionCommand
{
    public long ExpectedVersion { get; init; }
    /// <summary>
    /// A caller who leaves this unset gets "local-operator", and every derived command inherits
    /// that default.
    /// </summary>
    public string ActorId { get; init; } = "local-operator";
}

public record AlertAssignmentCommand : AlertVersionCommand
{
    /// <summary>
    /// All three fields are nullable, so a command may leave any of them out.
    /// </summary>
    public string? UserId { get; init; }
    public string? DisplayName { get; init; }
    public string? Email { get; init; }
}

public record AlertStatusCommand : AlertVersionCommand
{
    public required string Status { get; init; }
}

public record AlertNoteCommand : AlertVersionCommand
{
    public required string Body { get; init; }
}

public record AlertSilenceCommand : AlertVersionCommand
{
    public required string Reason { get; init; }
    public required DateTime ExpiresAt { get; init; }
    /// <summary>
    /// Defaults to "Fingerprint" when the caller sets no scope.
    /// </summary>
    public string Scope { get; init; } = "Fingerprint";
}

public record AlertResolutionCommand : AlertVersionCommand
{
    public required string ResolutionCode { get; init; }
    public required string Note { get; init; }
}

public record AlertBulkTarget
{
    public required Guid Id { get; init; }
    /// <summary>
    /// Defaults to zero. This type does not derive from AlertVersionCommand, so it has no ActorId.
    /// </summary>
    public long ExpectedVersion { get; init; }
}
