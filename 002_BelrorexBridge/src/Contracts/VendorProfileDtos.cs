namespace Belrorex.Bridge.Contracts;

/// <summary>A summary of a vendor profile for catalog listing.</summary>
public record VendorProfileSummaryDto
{
    public required string Key { get; init; }
    public required string Vendor { get; init; }
    public required string InterfaceName { get; init; }
    public required string Standard { get; init; }
    public required string Version { get; init; }
    public required string Direction { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a profile built without message types holds an empty list
    /// rather than null.
    /// </summary>
    public IReadOnlyList<string> MessageTypes { get; init; } = new List<string>();
    public string? MarketCategory { get; init; }
}

/// <summary>Full detail of a vendor interface profile, including segment order and quirks.</summary>
public record VendorProfileDetailDto : VendorProfileSummaryDto
{
    public IReadOnlyList<string> SegmentOrder { get; init; } = new List<string>();
    public IReadOnlyList<VendorQuirkDto> Quirks { get; init; } = new List<VendorQuirkDto>();
    public IReadOnlyList<string> SampleMessageNames { get; init; } = new List<string>();
    /// <summary>
    /// Stored separately rather than computed from SegmentOrder, so whoever builds the record sets
    /// both.
    /// </summary>
    public int SegmentCount { get; init; }
}

/// <summary>A known quirk or deviation in a vendor's interface implementation.</summary>
public record VendorQuirkDto
{
    public required string Description { get; init; }
    public required string Field { get; init; }
    public required string Rule { get; init; }
}
