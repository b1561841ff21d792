namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Thin convenience wrapper that feeds every processed message through the field
/// shape store and returns any drift, for callers that don't need the raw
/// <see cref="IFieldShapeRepository"/>.
/// </summary>
public interface IFieldDriftService
{
    /// <summary>
    /// Source is optional; when null, population is not tracked per source.
    /// </summary>
    Task<IReadOnlyList<FieldDrift>> ObserveAsync(
        string interfaceId,
        string messageType,
        string standard,
        string content,
        IntelligenceConfiguration config,
        string? source = null,
        CancellationToken ct = default);
}
