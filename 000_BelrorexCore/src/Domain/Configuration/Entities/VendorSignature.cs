namespace Belrorex.Core.Domain.Configuration.Entities;

/// <summary>The vendor system a message most likely came from, and how sure the detection is.</summary>
public sealed record VendorSignature
{
    /// <summary>Vendor name.</summary>
    public required string Name { get; init; }

    /// <summary>The vendor's software version, when the messages tell it.</summary>
    public string? Version { get; init; }

    /// <summary>Confidence between 0 and 1.</summary>
    public double Confidence { get; init; }

    /// <summary>Id of the signature pattern that matched, or null.</summary>
    public string? MatchedPatternId { get; init; }
}
