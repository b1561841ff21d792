namespace Belrorex.Core.Application.Services.Intelligence.Agent.Playbooks;

/// <summary>
/// A journey across products: playbooks run one after the other, each handing the artifact it produces
/// to the next product's playbook.
/// </summary>
public sealed record LumenCrossAppJourney
{
    /// <summary>Versioned id (<c>{JourneyId}@{Version}</c>).</summary>
    public string Id => $"{JourneyId}@{Version}";
    public required string JourneyId { get; init; }
    public int Version { get; init; } = 1;
    public required string Title { get; init; }
    public string Summary { get; init; } = string.Empty;
    public IReadOnlyList<LumenJourneySegment> Segments { get; init; } = [];
    public IReadOnlyList<LumenJourneyHandoff> Handoffs { get; init; } = [];
}

/// <summary>One playbook of a journey, with its product's wire token.</summary>
public sealed record LumenJourneySegment(string ProductToken, string PlaybookId);

/// <summary>The artifact one product hands to the next, and the link that opens it there.</summary>
public sealed record LumenJourneyHandoff(string FromProduct, string ToProduct, string ArtifactKind, string DeeplinkTemplate);
