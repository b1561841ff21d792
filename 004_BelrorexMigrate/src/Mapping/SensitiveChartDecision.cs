namespace Belrorex.Migrate.Mapping;

using Hl7.Fhir.Model;

/// <summary>
/// Result of omitting or including a chart due to an access-control (SENSITIVE) signal.
/// </summary>
/// <param name="Include">When false, the encounter and child resources are excluded from export.</param>
/// <param name="MetaSecurity">Populated when included so export identifies out-of-scope charts.</param>
public sealed record SensitiveChartDecision(bool Include, Coding? MetaSecurity = null);
