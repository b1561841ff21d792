using Belrorex.Core.Domain.Configuration.Entities;

namespace Belrorex.Core.Application.Interfaces.Configuration;

/// <summary>Tells which vendor system sent a message.</summary>
public interface IVendorDetectionService
{
    /// <summary>
    /// The best-matching vendor signature for <paramref name="content"/> in the given standard
    /// (e.g. <c>HL7v2</c>); a failure when no signature matches.
    /// </summary>
    Task<Result<VendorSignature>> DetectFromMessageAsync(string content, string standard);
}
