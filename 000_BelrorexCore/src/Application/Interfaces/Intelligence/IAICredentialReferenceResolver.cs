using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>Turns a provider credential reference (metadata only) into a short-lived credential lease.</summary>
public interface IAICredentialReferenceResolver
{
    /// <summary>True when this resolver handles references of <paramref name="kind"/>.</summary>
    bool Supports(string? kind);

    /// <summary>A bounded lease of the referenced secret for the context's provider and device.</summary>
    Task<Result<CredentialLease>> ResolveAsync(
        ProviderCredentialReference reference,
        CredentialResolutionContext context,
        CancellationToken cancellationToken = default);

    /// <summary>Drops every cached lease of the reference.</summary>
    Task<Result> PurgeAsync(ProviderCredentialReference reference, CancellationToken cancellationToken = default);
}

/// <summary>Reports the last known health of a credential reference without resolving it.</summary>
public interface IAICredentialReferenceHealthSource
{
    /// <summary>The reference's health as last observed.</summary>
    CredentialReferenceHealth GetHealth(ProviderCredentialReference reference);
}

/// <summary>Supplies the identity facts (provider, tenant, device) a credential is resolved for.</summary>
public interface ICredentialResolutionContextSource
{
    /// <summary>The context of <paramref name="providerId"/> for <paramref name="reference"/>; fails when the device is not enrolled as required.</summary>
    Task<Result<CredentialResolutionContext>> GetContextAsync(
        string providerId, ProviderCredentialReference reference, CancellationToken cancellationToken = default);
}
