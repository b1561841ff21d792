namespace Belrorex.Bridge.Contracts;

/// <summary>
/// API-layer summary of compiled vendor-profile learning carried on the recipe's
/// <c>x-belrorex-vendor-profile</c> block. Mirrors the on-disk shape at the listing
/// boundary without coupling the wire shape to the CLI's compiler types.
/// </summary>
public sealed record RecipeVendorProfileSummary
{
    public string? Address { get; init; }
    public string? VendorName { get; init; }
    public string? VendorVersion { get; init; }
    /// <summary>
    /// Null means no confidence was given, which stays distinct from a reported 0.0.
    /// </summary>
    public double? Confidence { get; init; }
    /// <summary>
    /// The counts and InstallsTo are required; the identity members above may all be null.
    /// </summary>
    public required int MessagePatternCount { get; init; }
    public required int SegmentPatternCount { get; init; }
    public required int DeviationCount { get; init; }
    public required string InstallsTo { get; init; }
}
