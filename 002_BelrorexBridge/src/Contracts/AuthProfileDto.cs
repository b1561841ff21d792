/*
 * Records describing an authenticated user and the results of a profile check, license activation,
 * OAuth token exchange and development login, plus the request for that login. Every response
 * record can carry an optional AuthProfileDto. Members marked required must be set in an object
 * initializer, while the positional DevLoginRequest takes its values through its constructor.
 */
namespace Belrorex.Bridge.Contracts;

public record AuthProfileDto
{
    public required string Username { get; init; }
    public required string Email { get; init; }
    public required string Tier { get; init; }
    public DateTimeOffset ActivationDate { get; init; }
    /// <summary>
    /// Defaults to an empty dictionary when omitted, and record equality compares this member by
    /// reference, so two profiles whose dictionaries hold the same pairs are still unequal.
    /// </summary>
    public IReadOnlyDictionary<string, string> Preferences { get; init; } = new Dictionary<string, string>();
}

public record AuthProfileResponse
{
    public bool IsAuthenticated { get; init; }
    public bool IsValid { get; init; }
    public required string Tier { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public string? ErrorMessage { get; init; }
    public AuthProfileDto? Profile { get; init; }
}

public record ActivateLicenseResponse
{
    public bool IsValid { get; init; }
    public required string Tier { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public string? ErrorMessage { get; init; }
    public AuthProfileDto? Profile { get; init; }
}

public record OAuthTokenResponse
{
    public string? Email { get; init; }
    public string? Provider { get; init; }
    /// <summary>
    /// Unlike the other responses' ExpiresAt, this is not nullable, so leaving it unset gives
    /// default(DateTimeOffset) rather than null.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; init; }
    public AuthProfileDto? Profile { get; init; }
}

public record DevLoginResponse
{
    public bool IsValid { get; init; }
    public required string Tier { get; init; }
    public bool DevMode { get; init; }
    public AuthProfileDto? Profile { get; init; }
}

/// <summary>
/// Tier may be left out when constructing, which leaves it null.
/// </summary>
public record DevLoginRequest(string Email, string? Tier = null);
