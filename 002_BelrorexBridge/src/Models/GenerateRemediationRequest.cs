using System.Text.Json.Serialization;

namespace Belrorex.Bridge.Models;

/// <summary>
/// Request body for POST /v1/remediations/generate.
/// Contains the anonymised anomaly fingerprint to remediate.
/// No PID/PV1/OBX/NK1 values are accepted — only structural metadata.
/// </summary>
public record GenerateRemediationRequest
{
    /// <summary>
    /// Post-sanitise ErrorFingerprintService.Compute() result.
    /// Must not contain PHI — query parameter values have already been stripped
    /// by ErrorFingerprintService.Sanitise() before this request is sent.
    /// </summary>
    [JsonPropertyName("fingerprintKey")]
    public required string FingerprintKey { get; init; }

    /// <summary>The interface that produced the anomaly (for HL7 context in the prompt).</summary>
    [JsonPropertyName("interfaceName")]
    public string? InterfaceName { get; init; }

    /// <summary>Vendor profile active on the interface (e.g., "EPIC", "GENERIC").</summary>
    [JsonPropertyName("vendorProfile")]
    public string? VendorProfile { get; init; }

    /// <summary>HL7 message type of the anomalous message (e.g., "ADT^A01").</summary>
    [JsonPropertyName("messageType")]
    public string? MessageType { get; init; }
}
