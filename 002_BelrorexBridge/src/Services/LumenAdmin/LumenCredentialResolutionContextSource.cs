/*
 * Supplies the tenant and device facts that bind a provider credential reference to this device. A
 * device-local reference with no tenant gets a context holding only the provider id, without
 * touching stored state. Every other reference loads the managed state and needs an active
 * enrollment, whose tenant and device ids are copied into the context.
 */
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Bridge.Services.LumenAdmin;

/// <summary>Supplies public signed-in/enrollment binding facts; it never exposes credential material.</summary>
public sealed class LumenCredentialResolutionContextSource : ICredentialResolutionContextSource
{
    private readonly LumenManagedStateStore _state;
    public LumenCredentialResolutionContextSource(LumenManagedStateStore state) => _state = state;

    public async Task<Result<CredentialResolutionContext>> GetContextAsync(
        string providerId, ProviderCredentialReference reference, CancellationToken cancellationToken = default)
    {
        // The custody mode comparison is exact and case-sensitive; a device-local reference that
        // names a tenant takes the enrollment path.
        if (reference.CustodyMode == "device-local" && string.IsNullOrWhiteSpace(reference.TenantId))
            return Result<CredentialResolutionContext>.Success(new CredentialResolutionContext { ProviderId = providerId });
        var state = await _state.LoadAsync(cancellationToken);
        if (state.IsFailure) return Result<CredentialResolutionContext>.Failure(state.Error);
        // Missing state and any enrollment status other than exactly "active" both give the
        // enrollment-required error.
        if (state.Value is null || state.Value.Enrollment.Status != "active")
            return Result<CredentialResolutionContext>.Failure(Error.Create("DEVICE_ENROLLMENT_REQUIRED", "An active Lumen device enrollment is required for this managed credential reference."));
        // The workspace is always left null here, whatever the enrollment holds.
        return Result<CredentialResolutionContext>.Success(new CredentialResolutionContext
        {
            ProviderId = providerId,
            TenantId = state.Value.Enrollment.TenantId,
            WorkspaceId = null,
            DeviceId = state.Value.Enrollment.DeviceId
        });
    }
}
