/*
 * Declares the request and response records for three operations: sending a message to a
 * destination, de-identifying a message, and analyzing a batch of messages for field patterns. The
 * records only carry data. Members marked required must be set when an instance is created, and
 * init-only setters keep them fixed after that.
 */
namespace Belrorex.Bridge.Contracts;

public record SendMessageRequest
{
    public required string Message { get; init; }
    public required string Destination { get; init; }
    public string? Protocol { get; init; }
    public string? Filename { get; init; }
    public string? Format { get; init; }
    public string? IdempotencyKey { get; init; }
}

public record SendMessageResponse
{
    public required bool Success { get; init; }
    public required string Destination { get; init; }
    public string? Filename { get; init; }
    public required string Summary { get; init; }
    public bool Replayed { get; init; }
    public string? PayloadSha256 { get; init; }
    public DateTime? DeliveredAtUtc { get; init; }
}

public record DeidentifyRequest
{
    public required string Message { get; init; }
    public string? DateShift { get; init; }
    public string? Salt { get; init; }
}

public record DeidentifyResponse
{
    public required string Deidentified { get; init; }
    public required int FieldsModified { get; init; }
    public required string Summary { get; init; }
}

public record AnalyzeVendorRequest
{
    /// <summary>
    /// Required only means a list must be assigned when the record is created. The record does not
    /// check how many entries it holds.
    /// </summary>
    public required List<string> Messages { get; init; }
    public string? Vendor { get; init; }
}

public record AnalyzeVendorResponse
{
    public string? Vendor { get; init; }
    /// <summary>
    /// Generated record equality compares this list by reference, not item by item.
    /// </summary>
    public required List<VendorFieldPatternDto> Patterns { get; init; }
    public required string Summary { get; init; }
}

public record VendorFieldPatternDto
{
    public required string Field { get; init; }
    public required double Frequency { get; init; }
    public string? Example { get; init; }
}
