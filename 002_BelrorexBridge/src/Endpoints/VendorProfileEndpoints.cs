/*
 * Exposes read-only GET endpoints over IVendorProfileService: one lists every loaded profile as a
 * summary, and one returns a single profile by vendor and interface name. Both project a
 * VendorInterfaceProfile into a DTO through ToSummary or ToDetail. Those two copy the same
 * identity fields from the inner Profile, and each derives MarketCategory through
 * MarketCategoryFor.
 */
using Belrorex.Bridge.Contracts;
using Belrorex.Core.Application.Interfaces.VendorIntelligence;
using Belrorex.Core.Domain.VendorIntelligence;
using Belrorex.Core.Generation.Types;

namespace Belrorex.Bridge.Endpoints;

/// <summary>
/// Vendor profiles — lists the loaded vendor interface profiles and returns the
/// details of a single one. Each profile is tagged with its
/// <see cref="VendorProfileExtensions.GetMarketCategory"/> when its vendor is known.
/// </summary>
public static class VendorProfileEndpoints
{
    public static RouteGroupBuilder MapVendorProfileEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/vendor-profiles", (
            [Microsoft.AspNetCore.Mvc.FromServices] IVendorProfileService profiles) =>
        {
            // Each loaded profile maps to one summary, so with nothing loaded the response is 200
            // with an empty list.
            var summaries = profiles.GetAllProfiles().Select(ToSummary).ToList();
            return Results.Ok(ApiResponse<IReadOnlyList<VendorProfileSummaryDto>>.Ok(summaries));
        })
        .Produces<ApiResponse<IReadOnlyList<VendorProfileSummaryDto>>>(StatusCodes.Status200OK);

        group.MapGet("/vendor-profiles/{vendor}/{interfaceName}", (
            string vendor,
            string interfaceName,
            [Microsoft.AspNetCore.Mvc.FromServices] IVendorProfileService profiles) =>
        {
            // The route values are passed to the service unchanged. A null result becomes a 404
            // whose error names the requested vendor/interface pair.
            var profile = profiles.GetProfile(vendor, interfaceName);
            if (profile is null)
            {
                return Results.NotFound(ApiResponse<VendorProfileDetailDto>.Fail(
                    "PROFILE_NOT_FOUND", $"No vendor profile '{vendor}/{interfaceName}' is loaded."));
            }

            return Results.Ok(ApiResponse<VendorProfileDetailDto>.Ok(ToDetail(profile)));
        })
        .Produces<ApiResponse<VendorProfileDetailDto>>(StatusCodes.Status200OK);

        return group;
    }

    /// <summary>The market category for a profile's vendor, or null when the vendor is not a known profile.</summary>
    private static string? MarketCategoryFor(string? vendor) =>
        Enum.TryParse<VendorProfile>(vendor, ignoreCase: true, out var v) ? v.GetMarketCategory() : null;

    /// <summary>
    /// Copies the key and the inner Profile's identity fields. MarketCategory is null when the
    /// vendor name does not parse, case-insensitively, as a VendorProfile value.
    /// </summary>
    private static VendorProfileSummaryDto ToSummary(VendorInterfaceProfile p) => new()
    {
        Key = p.Key,
        Vendor = p.Profile.Vendor,
        InterfaceName = p.Profile.InterfaceName,
        Standard = p.Profile.Standard,
        Version = p.Profile.Version,
        Direction = p.Profile.Direction,
        MessageTypes = p.Profile.MessageTypes,
        MarketCategory = MarketCategoryFor(p.Profile.Vendor),
    };

    /// <summary>
    /// Carries every summary field plus detail data. The segments themselves are reduced to a
    /// count, and the sample messages to their names.
    /// </summary>
    private static VendorProfileDetailDto ToDetail(VendorInterfaceProfile p) => new()
    {
        Key = p.Key,
        Vendor = p.Profile.Vendor,
        InterfaceName = p.Profile.InterfaceName,
        Standard = p.Profile.Standard,
        Version = p.Profile.Version,
        Direction = p.Profile.Direction,
        MessageTypes = p.Profile.MessageTypes,
        MarketCategory = MarketCategoryFor(p.Profile.Vendor),
        SegmentOrder = p.SegmentOrder,
        Quirks = p.Quirks.Select(q => new VendorQuirkDto
        {
            Description = q.Description,
            Field = q.Field,
            Rule = q.Rule,
        }).ToList(),
        SampleMessageNames = p.SampleMessages.Select(s => s.Name).ToList(),
        SegmentCount = p.Segments.Count,
    };
}
