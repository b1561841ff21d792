namespace Belrorex.Loft.Commissioning.Reachability;

using System.Text.Json.Serialization;

/// <summary>A resolved, in-memory username/password pair. Never serialized or persisted.</summary>
/// <remarks>
/// This shape holds the plaintext secret; it must not appear in logs, responses, or evidence.
/// Callers must not cache it.
/// </remarks>
public sealed class DependencyCredential
{
    /// <summary>
    /// Returned by ToString, so string formatting and interpolation show this text instead of the
    /// secret.
    /// </summary>
    public const string Placeholder = "[credential withheld]";

    public DependencyCredential(string userName, string secret)
    {
        UserName = userName;
        Secret = secret;
    }

    /// <summary>
    /// Both members are excluded from JSON serialization, so serializing the object never writes
    /// the username or secret.
    /// </summary>
    [JsonIgnore]
    public string UserName { get; }

    [JsonIgnore]
    public string Secret { get; }

    public override string ToString() => Placeholder;
}
