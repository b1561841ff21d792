using Belrorex.Core.Application.Interfaces;
using Belrorex.Core.Application.Interfaces.Capability;
using Belrorex.Core.Application.Interfaces.Generation;
using Belrorex.Core.Domain.Capability;
using Belrorex.Core.Infrastructure.Standards.FHIR.R4;
using Belrorex.Core.Infrastructure.Standards.HL7;

namespace Belrorex.Core.Application.Services.Capability;

/// <summary>
/// Builds the capability matrix from what is installed: each generation plugin's message types
/// across the versions its definitions cover, and what the validation service and (when one is
/// configured) the FHIR validator accept.
/// </summary>
public sealed class CapabilitySignalingService : ICapabilitySignalingService
{
    private static readonly Dictionary<string, string> StandardAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["hl7"] = "hl7", ["hl7v2"] = "hl7", ["hl7-v2"] = "hl7", ["v2"] = "hl7",
        ["fhir"] = "fhir", ["fhir-r4"] = "fhir", ["fhirr4"] = "fhir", ["r4"] = "fhir",
    };

    private readonly IReadOnlyList<IMessageGenerationPlugin> _plugins;
    private readonly IMessageValidationService _validation;
    private readonly IFHIRValidator? _fhir;
    private readonly HL7ReferenceData _hl7;

    public CapabilitySignalingService(
        IEnumerable<IMessageGenerationPlugin> plugins, IMessageValidationService validation, IFHIRValidator? fhir = null)
    {
        _plugins = plugins.ToList();
        _validation = validation;
        _fhir = fhir;
        _hl7 = HL7ReferenceData.Shared;
    }

    public async Task<CapabilityReport> DescribeCapabilitiesAsync(CapabilityQuery query, CancellationToken cancellationToken = default)
    {
        var cells = new List<CapabilityCell>();
        foreach (var plugin in _plugins.Where(p => Wanted(p.StandardName, query.Standard)))
        {
            var versions = Canonical(plugin.StandardName) == "hl7" ? _hl7.Versions : [];
            var asked = string.IsNullOrWhiteSpace(query.Version) ? versions : [query.Version.Trim()];
            foreach (var messageType in plugin.GetSupportedMessageTypes())
            {
                foreach (var version in asked)
                {
                    cells.Add(versions.Contains(version)
                        ? new CapabilityCell(plugin.StandardName, messageType, version, CapabilityLevel.Supported,
                            $"generated from the {plugin.StandardName} definitions shared by versions {string.Join(", ", versions)}")
                        : new CapabilityCell(plugin.StandardName, messageType, version, CapabilityLevel.Unsupported,
                            $"version {version} is not among the {plugin.StandardName} definitions ({string.Join(", ", versions)})"));
                }
            }
        }

        var validateCells = new List<ValidateCapabilityCell>();
        if (Wanted("hl7", query.Standard))
        {
            var probe = await _validation.ValidateAsync(string.Empty, "hl7", null, cancellationToken: cancellationToken);
            var accepted = !(probe.IsFailure && probe.Error.Code == "UNSUPPORTED_STANDARD");
            foreach (var message in _hl7.Messages.Select(m => m.Code.Replace('_', '^')).Order(StringComparer.Ordinal))
            {
                validateCells.Add(accepted
                    ? new ValidateCapabilityCell("hl7", message, CapabilityLevel.Supported,
                        "structure, segments, fields, data types and tables of the HL7 v2 definitions")
                    : new ValidateCapabilityCell("hl7", message, CapabilityLevel.Unsupported,
                        "the validation service does not accept HL7 v2"));
            }
        }

        if (Wanted("fhir", query.Standard))
        {
            validateCells.Add(_fhir is not null
                ? new ValidateCapabilityCell("fhir", "resource", CapabilityLevel.Supported, "the FHIR R4 specification")
                : new ValidateCapabilityCell("fhir", "resource", CapabilityLevel.Unsupported, "no FHIR validator is configured"));
        }

        return new CapabilityReport { GeneratedAt = DateTimeOffset.UtcNow, Cells = cells, ValidateCells = validateCells };
    }

    private static string Canonical(string standard) =>
        StandardAliases.GetValueOrDefault(standard.Trim(), standard.Trim().ToLowerInvariant());

    private static bool Wanted(string standard, string? filter) =>
        string.IsNullOrWhiteSpace(filter) || Canonical(standard) == Canonical(filter);
}
