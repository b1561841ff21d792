namespace Belrorex.Bridge.Auth;

/// <summary>
/// Resolves who the caller is and which tier they hold: from a local profile file in local mode,
/// from the request's JWT claims in cloud mode.
/// </summary>
public interface IAuthProvider
{
    /// <summary>True once a profile has been resolved for the caller.</summary>
    bool IsAuthenticated { get; }

    /// <summary>Validates the caller's identity and licence and returns the tier.</summary>
    Task<AuthResult> ValidateAsync(CancellationToken cancellationToken = default);

    /// <summary>The caller's profile, or null when there is none.</summary>
    Task<UserProfile?> GetProfileAsync(CancellationToken cancellationToken = default);
}
