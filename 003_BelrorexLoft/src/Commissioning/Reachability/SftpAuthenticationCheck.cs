namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// SSH authentication outcome separated from TCP connectivity. Only
/// <see cref="SftpAuthOutcome.Authenticated"/> and <see cref="SftpAuthOutcome.Refused"/>
/// are auth observations; connect failures are <see cref="SftpAuthOutcome.Unreachable"/>.
/// </summary>
public enum SftpAuthOutcome
{
    /// <summary>
    /// Refused means the server answered and rejected the login; a connect failure is Unreachable
    /// instead.
    /// </summary>
    Authenticated = 0,
    Refused = 1,
    Unreachable = 2,
    NotAttempted = 3
}

/// <summary>Attempts SSH authentication against an SFTP dependency.</summary>
public interface ISftpAuthenticationCheck
{
    /// <summary>
    /// Host and port come resolved, not from raw target text; the timeout bounds the whole attempt.
    /// </summary>
    Task<SftpAuthResult> AuthenticateAsync(
        string host,
        int port,
        DependencyCredential credential,
        TimeSpan timeout,
        CancellationToken ct);
}
