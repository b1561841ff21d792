using Belrorex.Core.Application.Interfaces;
using Belrorex.Core.Application.Interfaces.Semantic;
using Belrorex.Core.Application.Interfaces.VendorIntelligence;
using Belrorex.Core.Domain.Validation;
using Belrorex.Core.Infrastructure.Standards.HL7;
using Belrorex.Core.Infrastructure.Standards.HL7.Validation;

namespace Belrorex.Core.Application.Services.Validation;

/// <summary>
/// Validates HL7 v2 messages against the HL7 reference definitions, or a vendor profile when one
/// is named, and adds the advisory clinical findings.
/// </summary>
public sealed class MessageValidationService : IMessageValidationService
{
    private static readonly HashSet<string> Hl7v2Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "hl7", "hl7v2", "hl7-v2", "hl7 v2", "hl7_v2", "v2"
    };

    private readonly HL7v2StructureValidator _validator = new(HL7ReferenceData.Shared);
    private readonly IVendorProfileService _vendorProfiles;
    private readonly ISemanticCheckRunner _semanticChecks;

    public MessageValidationService(IVendorProfileService vendorProfiles, ISemanticCheckRunner semanticChecks)
    {
        _vendorProfiles = vendorProfiles;
        _semanticChecks = semanticChecks;
    }

    public Task<Result<ValidationResult>> ValidateAsync(
        string message,
        string? standard,
        string? profileName,
        ValidationMode mode = ValidationMode.Conformance,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!string.IsNullOrWhiteSpace(standard) && !Hl7v2Names.Contains(standard.Trim()))
        {
            return Task.FromResult(Result<ValidationResult>.Failure(Error.Create(
                "UNSUPPORTED_STANDARD", $"Standard '{standard}' cannot be validated here; only HL7 v2 ('hl7') can.")));
        }

        message ??= string.Empty;
        ValidationResult result;
        var profile = FindProfile(profileName);
        if (profile is not null)
        {
            result = _vendorProfiles.ValidateAgainstProfile(message, profile);
        }
        else
        {
            var issues = _validator.Validate(message, mode).ToList();
            if (!string.IsNullOrWhiteSpace(profileName))
            {
                issues.Add(new ValidationIssue
                {
                    Location = "MSH",
                    Severity = ValidationSeverity.Warning,
                    Message = $"Vendor profile '{profileName}' is not loaded; the message was validated against the base standard.",
                    RuleId = "PROFILE_NOT_FOUND",
                });
            }

            result = new ValidationResult { Standard = "HL7v2", Issues = issues };
        }

        return Task.FromResult(Result<ValidationResult>.Success(result with { SemanticFindings = _semanticChecks.Run(message) }));
    }

    /// <summary>A profile named <c>vendor.interface</c> or <c>vendor/interface</c>, or just the vendor.</summary>
    private Domain.VendorIntelligence.VendorInterfaceProfile? FindProfile(string? profileName)
    {
        if (string.IsNullOrWhiteSpace(profileName)) return null;
        var parts = profileName.Split(['.', '/'], 2);
        return _vendorProfiles.GetProfile(parts[0], parts.Length > 1 ? parts[1] : null);
    }
}
