namespace Belrorex.Core.Domain.Configuration.Entities;

/// <summary>Where a vendor's messages come from: vendor, sending application and facility.</summary>
public sealed record VendorAddress
{
    public string? Vendor { get; init; }

    public string? Application { get; init; }

    public string? Facility { get; init; }

    /// <summary>The standard the samples were in, e.g. <c>HL7v2</c>.</summary>
    public string? Standard { get; init; }

    /// <summary><c>vendor/application@facility</c>, leaving out what is unknown.</summary>
    public override string ToString()
    {
        var text = string.Join('/', new[] { Vendor, Application }.Where(p => !string.IsNullOrEmpty(p)));
        return string.IsNullOrEmpty(Facility) ? text : $"{text}@{Facility}";
    }
}
