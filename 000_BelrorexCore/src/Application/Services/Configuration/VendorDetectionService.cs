using Belrorex.Core.Application.Interfaces.Configuration;
using Belrorex.Core.Domain.Configuration.Entities;

namespace Belrorex.Core.Application.Services.Configuration;

/// <summary>
/// Detects the sending vendor of an HL7 v2 message from its MSH header: the sending application
/// (MSH-3) and facility (MSH-4) are matched against known vendor markers, and vendor Z-segments add
/// weight. An exact application match gives 0.9, a marker inside the application 0.6, a marker only
/// in the facility or only a Z-segment 0.35; a matching Z-segment adds 0.1 (at most 1.0).
/// </summary>
public sealed class VendorDetectionService : IVendorDetectionService
{
    private sealed record Pattern(string Id, string Vendor, string[] Markers, string[] ZSegments);

    private static readonly Pattern[] Patterns =
    [
        new("epic", "Epic", ["EPIC", "EPICCARE", "EPICADT"], ["ZPD", "ZPV"]),
        new("cerner", "Cerner", ["CERNER", "HNAM", "MILLENNIUM"], ["ZPI"]),
        new("meditech", "MEDITECH", ["MEDITECH", "MT", "MAGIC"], ["ZMT"]),
        new("allscripts", "Allscripts", ["ALLSCRIPTS", "SUNRISE", "TOUCHWORKS"], []),
        new("athena", "athenahealth", ["ATHENA", "ATHENANET"], []),
        new("eclinicalworks", "eClinicalWorks", ["ECW", "ECLINICALWORKS"], []),
        new("nextgen", "NextGen", ["NEXTGEN", "NGEPM"], []),
        new("mirth", "Mirth Connect", ["MIRTH", "MIRTHCONNECT"], []),
    ];

    /// <inheritdoc />
    public Task<Result<VendorSignature>> DetectFromMessageAsync(string content, string standard)
    {
        if (!IsHl7V2(standard))
            return Task.FromResult(Result<VendorSignature>.Failure(Error.Create(
                "VENDOR_NOT_DETECTED", $"Vendor detection reads HL7 v2 headers; '{standard}' is not supported.")));

        var segments = (content ?? string.Empty).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        var msh = segments.FirstOrDefault(s => s.StartsWith("MSH", StringComparison.Ordinal) && s.Length > 4);
        if (msh is null)
            return Task.FromResult(Result<VendorSignature>.Failure(Error.Validation("The message has no MSH segment.")));

        var fields = msh.Split(msh[3]);
        var application = Component(fields, 2);
        var facility = Component(fields, 3);
        var zSegments = segments.Select(s => s.Length >= 3 ? s[..3] : s)
            .Where(name => name.StartsWith('Z')).ToHashSet(StringComparer.Ordinal);

        VendorSignature? best = null;
        foreach (var pattern in Patterns)
        {
            var score = 0.0;
            if (pattern.Markers.Any(m => string.Equals(m, application, StringComparison.OrdinalIgnoreCase)))
                score = 0.9;
            else if (pattern.Markers.Any(m => m.Length > 2 && application.Contains(m, StringComparison.OrdinalIgnoreCase)))
                score = 0.6;
            else if (pattern.Markers.Any(m => m.Length > 2 && facility.Contains(m, StringComparison.OrdinalIgnoreCase)))
                score = 0.35;

            if (pattern.ZSegments.Any(zSegments.Contains))
                score = score == 0 ? 0.35 : Math.Min(1.0, score + 0.1);

            if (score > 0 && (best is null || score > best.Confidence))
                best = new VendorSignature { Name = pattern.Vendor, Confidence = score, MatchedPatternId = pattern.Id };
        }

        return Task.FromResult(best is null
            ? Result<VendorSignature>.Failure(Error.Create("VENDOR_NOT_DETECTED", "No known vendor signature matches the message header."))
            : Result<VendorSignature>.Success(best));
    }

    private static bool IsHl7V2(string? standard) =>
        string.Equals(standard, "HL7v2", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(standard, "HL7", StringComparison.OrdinalIgnoreCase);

    /// <summary>First component of MSH field <paramref name="index"/> (0 = segment name, 1 = encoding characters).</summary>
    private static string Component(string[] fields, int index) =>
        index < fields.Length ? fields[index].Split('^')[0].Trim() : string.Empty;
}
