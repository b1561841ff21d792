namespace Belrorex.Core.Generation.Types;

/// <summary>Facts about a <see cref="VendorProfile"/>.</summary>
public static class VendorProfileExtensions
{
    /// <summary>The market the vendor's system serves, e.g. <c>Enterprise EHR</c>.</summary>
    public static string GetMarketCategory(this VendorProfile vendor) => vendor switch
    {
        VendorProfile.Epic or VendorProfile.Cerner => "Enterprise EHR",
        VendorProfile.Meditech => "Community Hospital EHR",
        VendorProfile.Allscripts or VendorProfile.Athenahealth or VendorProfile.EClinicalWorks or VendorProfile.NextGen => "Ambulatory EHR",
        VendorProfile.Mirth => "Integration Engine",
        _ => "Other",
    };
}
