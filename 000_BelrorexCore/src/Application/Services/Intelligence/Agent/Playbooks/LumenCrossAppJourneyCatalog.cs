using Belrorex.Core.Application.Interfaces.Intelligence;

namespace Belrorex.Core.Application.Services.Intelligence.Agent.Playbooks;

/// <summary>
/// The cross-product journeys the registered playbooks make: a playbook of one product whose last step
/// produces an artifact of the kind a playbook of another product starts from is joined to it.
/// </summary>
public sealed class LumenCrossAppJourneyCatalog
{
    private readonly IReadOnlyList<LumenCrossAppJourney> _journeys;

    public LumenCrossAppJourneyCatalog(LumenPlaybookCatalog playbooks, ILumenCapabilityCatalog capabilities)
    {
        var outputs = capabilities.GetCapabilities().ToDictionary(c => c.Id, c => c.OutputArtifacts, StringComparer.Ordinal);
        var all = playbooks.GetPlaybooks();
        var journeys = new List<LumenCrossAppJourney>();
        foreach (var from in all)
        {
            if (from.Steps.Count == 0 || !outputs.TryGetValue(from.Steps[^1].CapabilityId, out var produced))
                continue;
            foreach (var to in all.Where(candidate => candidate.Product != from.Product &&
                         produced.Contains(candidate.InputArtifactKind, StringComparer.Ordinal)))
            {
                journeys.Add(new LumenCrossAppJourney
                {
                    JourneyId = $"journey.{from.PlaybookId}.to.{to.PlaybookId}",
                    Title = $"{from.Title}, then {to.Title}",
                    Summary = $"{from.Summary} The {to.InputArtifactKind} it produces opens {to.Title} in {to.ProductToken}.",
                    Segments = [new(from.ProductToken, from.PlaybookId), new(to.ProductToken, to.PlaybookId)],
                    Handoffs =
                    [
                        new(from.ProductToken, to.ProductToken, to.InputArtifactKind,
                            $"/{to.ProductToken}?playbook={Uri.EscapeDataString(to.PlaybookId)}&artifact={{artifactId}}"),
                    ],
                });
            }
        }
        _journeys = journeys;
    }

    /// <summary>Every journey, in playbook order.</summary>
    public IReadOnlyList<LumenCrossAppJourney> GetJourneys() => _journeys;
}
