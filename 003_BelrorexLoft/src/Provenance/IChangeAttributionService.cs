namespace Belrorex.Loft.Provenance;

/// <summary>
/// Attributes an incident on an interface to the configuration changes observed
/// within a correlation window before it.
/// </summary>
public interface IChangeAttributionService
{
    /// <summary>
    /// A null window uses the service's own default correlation window. Only changes that fall
    /// before incidentAtUtc inside that window are considered.
    /// </summary>
    Task<ChangeAttribution> AttributeAsync(
        string interfaceId,
        DateTime incidentAtUtc,
        TimeSpan? window = null,
        CancellationToken ct = default);
}
