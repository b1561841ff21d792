namespace Belrorex.Core.Domain.Configuration.Entities;

/// <summary>
/// What was learnt of a vendor from sample messages: who sent them, the vendor signature, the
/// message types and field patterns, and where they leave the standard.
/// </summary>
public sealed record VendorConfiguration
{
    public VendorAddress? Address { get; init; }

    public VendorSignature? Signature { get; init; }

    public List<MessagePattern>? MessagePatterns { get; init; }

    public FieldPatternSet? FieldPatterns { get; init; }

    public List<FormatDeviation>? FormatDeviations { get; init; }
}
