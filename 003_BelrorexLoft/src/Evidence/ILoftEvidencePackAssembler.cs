using Belrorex.Core;
using Belrorex.Core.Application.Services.Intelligence.Artifacts;

namespace Belrorex.Loft.Evidence;

/// <summary>
/// Assembles an evidence pack from Loft catch data.
/// </summary>
public interface ILoftEvidencePackAssembler
{
    /// <summary>
    /// Builds the evidence pack; failure comes back in the Result rather than as an exception.
    /// </summary>
    Task<Result<LumenToolResult>> AssembleAsync(LoftEvidencePackRequest request, CancellationToken ct = default);
}
