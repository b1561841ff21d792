using Belrorex.Core.Application.Services.Intelligence.Capabilities;

namespace Belrorex.Core.Application.Services.Intelligence.Agent.Playbooks;

/// <summary>A named, ordered plan of capability steps a product offers the agent.</summary>
public sealed record LumenPlaybook
{
    public LumenProduct Product { get; init; }
    public required string Id { get; init; }
    public required string Title { get; init; }
    public string Summary { get; init; } = string.Empty;

    /// <summary>The kind of input the playbook starts from (e.g. <c>alert-window</c>).</summary>
    public string InputArtifactKind { get; init; } = string.Empty;

    /// <summary>Execution bands (see <see cref="LumenPlaybookFactory.AllBands"/>) the playbook runs in.</summary>
    public IReadOnlyList<string> SupportedExecutionBands { get; init; } = [];
    public IReadOnlyList<LumenPlaybookStep> Steps { get; init; } = [];
}
