namespace Belrorex.Loft.Alerts.Investigation;

/// <summary>
/// A member of an alert workspace; <see cref="Role"/> is parsed by <see cref="IAlertRolePolicy"/>.
/// </summary>
public record AlertWorkspaceMember
{
    public required string UserId { get; init; }
    public required string DisplayName { get; init; }
    public string? Email { get; init; }
    public required string Role { get; init; }
}
