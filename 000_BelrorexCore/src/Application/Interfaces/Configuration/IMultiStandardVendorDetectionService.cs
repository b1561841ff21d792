using Belrorex.Core.Domain.Configuration.Entities;

namespace Belrorex.Core.Application.Interfaces.Configuration;

/// <summary>Learns a vendor's configuration from sample messages of HL7 v2 or X12.</summary>
public interface IMultiStandardVendorDetectionService
{
    /// <summary>
    /// Reads the samples (all of one standard) and infers who sent them, the vendor signature, the
    /// message types, each segment's field frequencies and where the samples leave the standard. A
    /// failure names samples that cannot be read or mix standards.
    /// </summary>
    Task<Result<VendorConfiguration>> AnalyzeVendorPatternsAsync(IReadOnlyList<string> messages, InferenceOptions options);
}
