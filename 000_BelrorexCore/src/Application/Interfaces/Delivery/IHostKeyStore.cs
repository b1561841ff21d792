namespace Belrorex.Core.Application.Interfaces.Delivery;

/// <summary>
/// Remembers the SSH host-key fingerprint trusted for each host and port.
/// </summary>
public interface IHostKeyStore
{
    /// <summary>The fingerprint trusted for the host, or null when the host is unknown.</summary>
    string? GetFingerprint(string host, int port);

    /// <summary>Records <paramref name="fingerprint"/> as the trusted key of the host.</summary>
    void SaveFingerprint(string host, int port, string fingerprint);
}
