using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Capabilities;

namespace Belrorex.Core.Application.Services.Intelligence.Agent.Playbooks;

/// <summary>
/// The playbooks every registered <see cref="ILumenPlaybookContributor"/> offers over the capability
/// catalog, in contributor order. A playbook id declared twice keeps its first declaration.
/// </summary>
public sealed class LumenPlaybookCatalog
{
    private readonly IReadOnlyList<LumenPlaybook> _playbooks;

    public LumenPlaybookCatalog(ILumenCapabilityCatalog capabilities, IEnumerable<ILumenPlaybookContributor> contributors)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        _playbooks = contributors
            .SelectMany(contributor => contributor.Contribute(capabilities))
            .Where(playbook => seen.Add(playbook.Id))
            .ToArray();
    }

    /// <summary>Every playbook.</summary>
    public IReadOnlyList<LumenPlaybook> GetPlaybooks() => _playbooks;

    /// <summary>The playbooks of one product.</summary>
    public IReadOnlyList<LumenPlaybook> GetPlaybooks(LumenProduct product) =>
        _playbooks.Where(playbook => playbook.Product == product).ToArray();

    /// <summary>The playbook with this id, or null.</summary>
    public LumenPlaybook? Find(string playbookId) =>
        _playbooks.FirstOrDefault(playbook => string.Equals(playbook.PlaybookId, playbookId, StringComparison.Ordinal));
}
