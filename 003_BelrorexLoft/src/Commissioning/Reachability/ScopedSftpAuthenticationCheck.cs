using System.Net.Sockets;
using Belrorex.Core.Application.Interfaces.Delivery;
using Belrorex.Loft.Sources.Sftp;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Belrorex.Loft.Commissioning.Reachability;

/// <summary>
/// One SSH login scoped to the question "would this credential be accepted": it connects,
/// authenticates with the bound password and disconnects, opening no channel and touching no
/// file. The server's host key must match the one stored for the host, or be trusted by the
/// policy (and then stored); an untrusted key ends the attempt before the credential is sent.
/// </summary>
public sealed class ScopedSftpAuthenticationCheck : ISftpAuthenticationCheck
{
    private readonly IHostKeyStore _hostKeys;
    private readonly IHostKeyTrustPolicy _trustPolicy;

    public ScopedSftpAuthenticationCheck(IHostKeyStore hostKeys, IHostKeyTrustPolicy trustPolicy)
    {
        _hostKeys = hostKeys;
        _trustPolicy = trustPolicy;
    }

    public async Task<SftpAuthResult> AuthenticateAsync(
        string host,
        int port,
        DependencyCredential credential,
        TimeSpan timeout,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(credential);

        var connection = new ConnectionInfo(host, port, credential.UserName,
            new PasswordAuthenticationMethod(credential.UserName, credential.Secret))
        {
            Timeout = timeout,
        };
        var hostKeyRefused = false;
        using var client = new SshClient(connection);
        client.HostKeyReceived += (_, e) =>
        {
            e.CanTrust = SftpHostKeyTrust.Trusts(_hostKeys, _trustPolicy, host, port, e.FingerPrintSHA256);
            hostKeyRefused = !e.CanTrust;
        };

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(timeout);
        try
        {
            await client.ConnectAsync(linked.Token).ConfigureAwait(false);
            client.Disconnect();
            return new SftpAuthResult(SftpAuthOutcome.Authenticated, null);
        }
        catch (SshAuthenticationException)
        {
            return new SftpAuthResult(SftpAuthOutcome.Refused, "The SFTP server refused the bound credential.");
        }
        catch (SshConnectionException) when (hostKeyRefused)
        {
            return new SftpAuthResult(SftpAuthOutcome.NotAttempted,
                "The SFTP server presented a host key that is not trusted, so the credential was not sent.");
        }
        catch (Exception exception) when (exception is SocketException or SshException or IOException ||
                                          exception is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return new SftpAuthResult(SftpAuthOutcome.Unreachable,
                exception is OperationCanceledException or SshOperationTimeoutException
                    ? "The SSH handshake did not complete in time."
                    : "The SSH handshake did not complete.");
        }
    }
}
