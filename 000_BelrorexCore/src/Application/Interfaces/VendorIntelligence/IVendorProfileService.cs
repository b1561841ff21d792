using Belrorex.Core.Domain.Validation;
using Belrorex.Core.Domain.VendorIntelligence;
using Belrorex.Core.Generation;

namespace Belrorex.Core.Application.Interfaces.VendorIntelligence;

/// <summary>
/// The loaded vendor interface profiles: finding one, shaping generation by it and validating a
/// message against it.
/// </summary>
public interface IVendorProfileService
{
    /// <summary>
    /// The profile of <paramref name="vendor"/>'s interface <paramref name="interfaceName"/>
    /// (case-insensitive); with no interface name, the vendor's first profile. Null when none matches.
    /// </summary>
    VendorInterfaceProfile? GetProfile(string vendor, string? interfaceName = null);

    /// <summary>Every loaded profile.</summary>
    IReadOnlyList<VendorInterfaceProfile> GetAllProfiles();

    /// <summary>
    /// The options with the profile's defaults filled into what the caller left unset: the HL7
    /// version, segment frequencies and repeat counts, and the field values its quirks fix.
    /// </summary>
    GenerationOptions ApplyProfile(GenerationOptions options, VendorInterfaceProfile profile);

    /// <summary>
    /// Validates a message against the HL7 definitions of the profile's version and against the
    /// profile: its message types, segment order and field quirks.
    /// </summary>
    ValidationResult ValidateAgainstProfile(string message, VendorInterfaceProfile profile);
}
