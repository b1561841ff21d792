using Belrorex.Core;
using Belrorex.Core.Application.Interfaces.Intelligence;

namespace Belrorex.Bridge.Services.LumenAdmin;

/// <summary>
/// Lists the credential references the verified managed policy carries, each checked through its
/// resolver: a reference whose kind a resolver supports is resolved for this device (the lease is
/// dropped at once; the resolver keeps the material only for its bounded lease) and its health read
/// back. Secret material never leaves this service.
/// </summary>
public sealed class LumenCredentialStatusService
{
    private readonly LumenPolicySyncService _sync;
    private readonly IEnumerable<IAICredentialReferenceResolver> _resolvers;
    private readonly ICredentialResolutionContextSource _contexts;

    public LumenCredentialStatusService(
        LumenPolicySyncService sync,
        IEnumerable<IAICredentialReferenceResolver> resolvers,
        ICredentialResolutionContextSource contexts)
    {
        _sync = sync;
        _resolvers = resolvers;
        _contexts = contexts;
    }

    /// <summary>Every credential reference of the managed policy with its health; empty when the device has no policy.</summary>
    public async Task<Result<IReadOnlyList<LumenCredentialReferenceStatus>>> ListAsync(CancellationToken cancellationToken = default)
    {
        var policy = await _sync.GetAcceptedPolicyAsync(cancellationToken);
        if (policy.IsFailure)
            return Result<IReadOnlyList<LumenCredentialReferenceStatus>>.Failure(policy.Error);
        if (policy.Value is null)
            return Result<IReadOnlyList<LumenCredentialReferenceStatus>>.Success([]);

        var statuses = new List<LumenCredentialReferenceStatus>();
        foreach (var reference in policy.Value.CredentialReferences)
        {
            var resolver = _resolvers.FirstOrDefault(candidate => candidate.Supports(reference.Kind));
            string? reasonCode = resolver is null ? "CREDENTIAL_KIND_UNSUPPORTED" : null;
            if (resolver is not null && reference.Status != "revoked")
            {
                var context = await _contexts.GetContextAsync(reference.ProviderId ?? string.Empty, reference, cancellationToken);
                if (context.IsFailure)
                {
                    reasonCode = context.Error.Code;
                }
                else
                {
                    var lease = await resolver.ResolveAsync(reference, context.Value, cancellationToken);
                    if (lease.IsSuccess)
                        lease.Value.Dispose();
                }
            }

            var health = resolver as IAICredentialReferenceHealthSource is { } source
                ? source.GetHealth(reference)
                : null;
            statuses.Add(new LumenCredentialReferenceStatus
            {
                ReferenceId = reference.ReferenceId,
                ProviderId = reference.ProviderId,
                Kind = reference.Kind,
                CustodyMode = reference.CustodyMode,
                Version = reference.Version,
                UpdatedAt = reference.UpdatedAt,
                Status = reasonCode is not null && health?.ReasonCode is null ? "unavailable" : health?.Status ?? reference.Status,
                CheckedAt = health?.CheckedAt,
                LeaseExpiresAt = health?.LeaseExpiresAt,
                ReasonCode = health?.ReasonCode ?? reasonCode,
            });
        }

        return Result<IReadOnlyList<LumenCredentialReferenceStatus>>.Success(statuses);
    }
}
