namespace Belrorex.Bridge.Auth;

/// <summary>
/// Represents the result of an SSO authentication operation.
/// </summary>
public record SsoAuthResult(
    bool IsSuccess,
    string? UserId,
    string? Email,
    string? OrgId,
    string? ErrorMessage,
    Dictionary<string, string>? AdditionalClaims = null) { }
