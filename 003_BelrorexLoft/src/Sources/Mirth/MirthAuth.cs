namespace Belrorex.Loft.Sources.Mirth;

/// <summary>
/// How <see cref="MirthRestClient"/> authenticates against Mirth's REST API.
/// </summary>
public abstract record MirthAuth
{
    /// <summary>Only the nested records derive, keeping the set of modes closed.</summary>
    private MirthAuth() { }

    /// <summary>HTTP Basic authentication with a Mirth user.</summary>
    public sealed record Basic(string Username, string Password) : MirthAuth;
}
