namespace Belrorex.Loft.Sources.Rhapsody;

/// <summary>
/// Authentication modes supported against Rhapsody's InfoRouter. <c>Password</c> uses the
/// InfoRouter username+password pair; <c>StaticToken</c> supports pre-issued tokens (staging
/// convenience; not common in production InfoRouter deployments).
/// </summary>
public abstract record RhapsodyAuth
{
    /// <summary>
    /// The private constructor lets only the nested records derive, keeping the set of modes
    /// closed.
    /// </summary>
    private RhapsodyAuth() { }

    public sealed record Password(string Username, string PasswordValue) : RhapsodyAuth;
    public sealed record StaticToken(string Token) : RhapsodyAuth;
}
