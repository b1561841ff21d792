namespace Belrorex.Core.Generation.Types;

/// <summary>The vendor systems whose message habits the engine knows.</summary>
public enum VendorProfile
{
    Epic,
    Cerner,
    Meditech,
    Allscripts,
    Athenahealth,
    EClinicalWorks,
    NextGen,
    Mirth
}
