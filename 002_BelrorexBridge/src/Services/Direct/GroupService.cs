using Belrorex.Core;
using Belrorex.Loft.Data;
using Belrorex.Loft.NetworkIntelligence;

namespace Belrorex.Bridge.Services.Direct;

/// <summary>
/// The groups an organisation's Loft interfaces fall into: each registered interface is placed in
/// the group the source configuration names for it (by interface name), or in
/// <see cref="IInterfaceGroupResolver.DefaultGroup"/> when no group configuration is registered
/// or none claims it. Groups list interface ids.
/// </summary>
public sealed class GroupService
{
    private readonly ILoftRepository _repository;
    private readonly IInterfaceGroupResolver? _resolver;

    public GroupService(ILoftRepository repository, IInterfaceGroupResolver? resolver = null)
    {
        _repository = repository;
        _resolver = resolver;
    }

    /// <summary>The organisation's interfaces by group, groups ordered by name.</summary>
    public async Task<Result<IReadOnlyList<InterfaceGroupView>>> GetGroupsAsync(Guid orgId, CancellationToken ct = default)
    {
        var interfaces = await _repository.GetInterfacesAsync(orgId, ct);
        if (interfaces.IsFailure)
            return Result<IReadOnlyList<InterfaceGroupView>>.Failure(interfaces.Error);

        IReadOnlyList<InterfaceGroupView> groups = interfaces.Value
            .GroupBy(GroupOf, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new InterfaceGroupView(g.Key, g.Select(i => i.Id.ToString()).ToList()))
            .ToList();
        return Result<IReadOnlyList<InterfaceGroupView>>.Success(groups);
    }

    /// <summary>The ids of the organisation's interfaces in <paramref name="group"/>; empty when it has none.</summary>
    public async Task<Result<IReadOnlyList<string>>> GetInterfaceIdsAsync(Guid orgId, string group, CancellationToken ct = default)
    {
        var groups = await GetGroupsAsync(orgId, ct);
        if (groups.IsFailure)
            return Result<IReadOnlyList<string>>.Failure(groups.Error);

        var match = groups.Value.FirstOrDefault(g => string.Equals(g.Group, group, StringComparison.OrdinalIgnoreCase));
        return Result<IReadOnlyList<string>>.Success(match?.InterfaceIds ?? []);
    }

    private string GroupOf(LoftInterface loftInterface) =>
        _resolver?.GroupFor(loftInterface.Name) ?? IInterfaceGroupResolver.DefaultGroup;
}
