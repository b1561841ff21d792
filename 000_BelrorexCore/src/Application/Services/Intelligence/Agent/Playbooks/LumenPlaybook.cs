using Belrorex.Core.Application.Services.Intelligence.Capabilities;

namespace Belrorex.Core.Application.Services.Intelligence.Agent.Playbooks;

/// <summary>A named, ordered plan of capability steps a product offers the agent.</summary>
public sealed record LumenPlaybook
{
    public LumenProduct Product { get; init; }
    public required string Id { get; init; }

    /// <summary>The stable playbook id (the same as <see cref="Id"/>; versions are told apart by <see cref="Version"/>).</summary>
    public string PlaybookId => Id;

    public int Version { get; init; } = 1;

    /// <summary>The product as its wire token (e.g. <c>loft</c>).</summary>
    public string ProductToken => Product.ToString().ToLowerInvariant();
    public required string Title { get; init; }
    public string Summary { get; init; } = string.Empty;

    /// <summary>The kind of input the playbook starts from (e.g. <c>alert-window</c>).</summary>
    public string InputArtifactKind { get; init; } = string.Empty;

    /// <summary>Execution bands (see <see cref="LumenPlaybookFactory.AllBands"/>) the playbook runs in.</summary>
    public IReadOnlyList<string> SupportedExecutionBands { get; init; } = [];
    public IReadOnlyList<LumenPlaybookStep> Steps { get; init; } = [];

    /// <summary>The plan a user can edit before running it: one line per step, in order.</summary>
    public IReadOnlyList<string> ToEditablePlan() => Steps.Select(step => step.Title).ToList();
}
