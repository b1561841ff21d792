/*
 * Defines a paged fingerprint filter, whose nullable fields are optional criteria, and a record
 * holding an occurrence count per hour.
 */
namespace Belrorex.Loft.Intelligence;

public record DeviationOccurrenceBucket
{
    public required DateTime HourStartUtc { get; init; }
    public required int Count { get; init; }
}

public record FingerprintQuery
{
    public string? InterfaceId { get; init; }
    public DeviationType? Type { get; init; }
    public DeviationSeverity? Severity { get; init; }
    public FingerprintStatus? Status { get; init; }
    public DateTime? FromTime { get; init; }
    public DateTime? ToTime { get; init; }
    /// <summary>
    /// Paging defaults to 100 results starting at offset 0.
    /// </summary>
    public int Limit { get; init; } = 100;
    public int Offset { get; init; } = 0;
}
