namespace Belrorex.Loft.Alerts.Investigation;

/// <summary>
/// The workspace member an alert case is assigned to.
/// </summary>
public record AlertAssignee
{
    public required string UserId { get; init; }
    public required string DisplayName { get; init; }
    public string? Email { get; init; }
}
