using Belrorex.Loft.Contracts;

namespace Belrorex.Loft.Provenance;

/// <summary>The interface profile this Loft exposes, as the interface's locally
/// recorded identity names it. It is OWN-SIDE: Loft changing its own
/// contract is deliberate and never becomes presumed partner change.</summary>
public sealed class InterfaceProfileVersionSource : IChangeMarkerSource
{
    private readonly IInterfaceContractService? _contracts;
    public InterfaceProfileVersionSource(IInterfaceContractService? contracts = null) => _contracts = contracts;
    public string Name => "interface-profile";

    public async Task<IReadOnlyList<ChangeObservation>> CollectAsync(DateTime nowUtc, CancellationToken ct = default)
    {
        // Without a contract service this source reports nothing instead of failing.
        if (_contracts is null) return Array.Empty<ChangeObservation>();
        var ids = await _contracts.ListInterfaceIdsAsync(ct);
        var observations = new List<ChangeObservation>(ids.Count);
        foreach (var interfaceId in ids)
        {
            // An interface with no active contract is still observed, with a null value, so its
            // withdrawal is recorded.
            var contract = await _contracts.GetActiveAsync(interfaceId, ct);
            // Composed, because Version alone collides with a prior state (revise then withdraw).
            observations.Add(new ChangeObservation(new ChangeSubject(interfaceId, ChangeSubjectKind.InterfaceProfile, interfaceId),
                ChangeSide.OwnSide, contract is null ? null : Compose(contract), ChangeDetection.Observed, nowUtc));
        }
        return observations;
    }

    /// <summary>
    /// For example, version 3 in state Active composes to "3:Active", which differs from
    /// "3:Withdrawn".
    /// </summary>
    private static string Compose(InterfaceContract contract) => $"{contract.Version}:{contract.State}";
}
