using Belrorex.Core.Application.Services.Intelligence.Topology;
using Belrorex.Core.Common.Types;

namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>Decides whether this host may run a capability now, from facts the host gathers itself.</summary>
public interface ILumenTopologyAdmissionService
{
    /// <summary>
    /// The verdict for <paramref name="request"/> under <paramref name="tier"/>; fails (a refusal the
    /// caller can act on) when the capability is unknown.
    /// </summary>
    Task<Result<LumenTopologyVerdict>> EvaluateAsync(
        LumenTopologyAdmissionRequest request,
        SubscriptionTier tier,
        CancellationToken cancellationToken = default);

    /// <summary>The host evidence as it stands now.</summary>
    Task<LumenHostEvidence> CaptureEvidenceAsync(CancellationToken cancellationToken = default);
}
