using Belrorex.Core;
using Belrorex.Loft.Intelligence;

namespace Belrorex.Bridge.Services.Direct;

/// <summary>
/// The stored Loft baselines of the interfaces in the current persona session's group
/// (<see cref="SessionGroupContext.Group"/>): what "normal" looks like for the persona's interfaces.
/// Interfaces without a stored baseline are left out.
/// </summary>
public sealed class PersonaBaselineService
{
    private readonly SessionGroupContext _context;
    private readonly GroupService _groups;
    private readonly IBaselineService _baselines;

    public PersonaBaselineService(SessionGroupContext context, GroupService groups, IBaselineService baselines)
    {
        _context = context;
        _groups = groups;
        _baselines = baselines;
    }

    /// <summary>The baselines of the session group's interfaces in <paramref name="orgId"/>; a failure when no session has started.</summary>
    public async Task<Result<IReadOnlyList<InterfaceBaseline>>> GetBaselinesAsync(Guid orgId, CancellationToken ct = default)
    {
        if (_context.Group is null)
            return Result<IReadOnlyList<InterfaceBaseline>>.Failure(Error.Create("NO_SESSION", "No persona session has started."));

        var interfaceIds = await _groups.GetInterfaceIdsAsync(orgId, _context.Group, ct);
        if (interfaceIds.IsFailure)
            return Result<IReadOnlyList<InterfaceBaseline>>.Failure(interfaceIds.Error);

        var baselines = new List<InterfaceBaseline>();
        foreach (var interfaceId in interfaceIds.Value)
        {
            var baseline = await _baselines.GetBaselineAsync(interfaceId, ct);
            if (baseline.IsSuccess)
                baselines.Add(baseline.Value);
        }
        return Result<IReadOnlyList<InterfaceBaseline>>.Success(baselines);
    }
}
