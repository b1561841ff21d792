using Belrorex.Core;

namespace Belrorex.Loft.Mllp;

/// <summary>
/// Interface for MLLP client operations.
/// </summary>
/// <remarks>
/// THREAD-SAFETY: Implementations must be thread-safe for concurrent operations.
/// Multiple message sends may occur simultaneously.
/// </remarks>
public interface IMllpClient
{
    /// <summary>
    /// Sends an HL7 message via MLLP and waits for acknowledgment.
    /// </summary>
    /// <param name="host">The remote host to connect to.</param>
    /// <param name="port">The remote port to connect to.</param>
    /// <param name="hl7Message">The raw HL7 message to send.</param>
    /// <param name="options">Optional send options including timeout.</param>
    /// <param name="cancellationToken">Cancellation token to abort the operation.</param>
    /// <returns>Result containing MllpSendResult or error details.</returns>
    Task<Result<MllpSendResult>> SendAsync(
        string host,
        int port,
        string hl7Message,
        MllpSendOptions? options = null,
        CancellationToken cancellationToken = default);
}
