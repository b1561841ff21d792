/*
 * Record pairing a provider name with a credential state string; both are required.
 */
namespace Belrorex.Bridge;
public record CredentialLifecycleResponse
{
    public required string Provider { get; init; }
    public required string CredentialState { get; init; }
}
