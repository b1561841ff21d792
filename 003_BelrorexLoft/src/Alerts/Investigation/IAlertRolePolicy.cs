/*
 * Contract mapping alert roles to allowed capabilities and parsing a nullable role string into a
 * role.
 */
namespace Belrorex.Loft.Alerts.Investigation;

public interface IAlertRolePolicy
{
    bool IsAllowed(AlertRole role, AlertCapability capability);
    AlertRole? ParseRole(string? role);
    IReadOnlyList<AlertCapability> CapabilitiesFor(AlertRole role);
}
