using Belrorex.Core;

namespace Belrorex.Loft.Enterprise;

/// <summary>
/// Service for defining and calculating SLA metrics per interface.
/// </summary>
public interface ISlaService
{
    /// <summary>
    /// Define SLA thresholds for an interface.
    /// </summary>
    Task<Result<SlaDefinition>> CreateDefinitionAsync(SlaDefinition definition, CancellationToken ct = default);

    /// <summary>
    /// Get SLA definition for an interface.
    /// </summary>
    Task<Result<SlaDefinition?>> GetDefinitionAsync(Guid interfaceId, CancellationToken ct = default);

    /// <summary>
    /// Update an SLA definition.
    /// </summary>
    Task<Result> UpdateDefinitionAsync(SlaDefinition definition, CancellationToken ct = default);

    /// <summary>
    /// Calculate SLA performance for an interface over a time range.
    /// </summary>
    Task<Result<SlaReport>> CalculateReportAsync(Guid interfaceId, DateTime from, DateTime to, CancellationToken ct = default);

    /// <summary>
    /// Get SLA breaches for an interface.
    /// </summary>
    Task<Result<IReadOnlyList<SlaBreach>>> GetBreachesAsync(Guid interfaceId, DateTime? from, DateTime? to, CancellationToken ct = default);
}
