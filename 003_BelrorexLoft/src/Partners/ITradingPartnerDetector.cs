using Belrorex.Loft.Ingestion;

namespace Belrorex.Loft.Partners;

/// <summary>
/// Extracts sender identity from parsed messages and matches/creates TradingPartner entities.
/// </summary>
public interface ITradingPartnerDetector
{
    /// <summary>
    /// Detect or create a trading partner from sender identity in the message.
    /// </summary>
    Task<TradingPartner> DetectOrCreateAsync(IngestedMessage message, CancellationToken ct);

    /// <summary>
    /// Find a trading partner by MSH-3/MSH-4/MSH-6/MSH-5 fields if they exist.
    /// </summary>
    Task<TradingPartner?> FindByMshFieldsAsync(
        string? sendingApp,
        string? sendingFacility,
        string? receivingApp,
        string? receivingFacility,
        CancellationToken ct);
}
