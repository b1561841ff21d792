namespace Belrorex.Core.Domain.VendorIntelligence;

/// <summary>
/// What one vendor interface sends on top of the HL7 definitions: its version, message types,
/// segment order and frequencies, field quirks and sample messages.
/// </summary>
public sealed record VendorInterfaceProfile
{
    /// <summary><c>vendor.interface</c>, e.g. <c>acme.adt</c>.</summary>
    public required string Key { get; init; }

    public required VendorInterfaceInfo Profile { get; init; }

    /// <summary>The order the interface sends its segments in.</summary>
    public IReadOnlyList<string> SegmentOrder { get; init; } = [];

    /// <summary>How often the interface sends its optional segments, and how many of each.</summary>
    public IReadOnlyList<VendorSegmentSetting> Segments { get; init; } = [];

    public IReadOnlyList<VendorQuirk> Quirks { get; init; } = [];

    public IReadOnlyList<VendorSampleMessage> SampleMessages { get; init; } = [];
}

/// <summary>Who the interface belongs to and what it carries.</summary>
public sealed record VendorInterfaceInfo
{
    public required string Vendor { get; init; }

    public required string InterfaceName { get; init; }

    public string Standard { get; init; } = "hl7";

    public string Version { get; init; } = "2.3";

    /// <summary><c>inbound</c> or <c>outbound</c>, seen from the vendor's system.</summary>
    public string Direction { get; init; } = "outbound";

    public IReadOnlyList<string> MessageTypes { get; init; } = [];
}

/// <summary>A segment's presence and repeat count in the interface's traffic.</summary>
public sealed record VendorSegmentSetting
{
    public required string Code { get; init; }

    /// <summary>The chance (0 to 1) the segment is present; null leaves the default.</summary>
    public double? Probability { get; init; }

    /// <summary>How many of it are sent when present; null leaves the default.</summary>
    public int? Repeat { get; init; }
}

/// <summary>
/// One field rule of the interface. <see cref="Rule"/> is <c>required</c> (the field is always
/// valued), <c>value=X</c> (the field holds X) or <c>pattern=REGEX</c> (the field matches REGEX).
/// </summary>
public sealed record VendorQuirk
{
    public required string Description { get; init; }

    /// <summary>The field, as <c>PID.18</c>.</summary>
    public required string Field { get; init; }

    public required string Rule { get; init; }
}

/// <summary>A sample message the interface sent.</summary>
public sealed record VendorSampleMessage
{
    public required string Name { get; init; }

    public string Content { get; init; } = string.Empty;
}
