using Belrorex.Core;
using Belrorex.Core.Application.Services.Intelligence.Artifacts;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Produces a reviewed-but-inert suppression/routing edit artifact from a
/// <see cref="LoftTriageAdvisorService"/> triage result, so an operator can
/// act on a recurring benign-pattern recommendation instead of hand-writing
/// the same change. Stages an existing Lumen artifact (WHITEPAPER section 12);
/// never applies it to a live feed.
/// </summary>
public interface ILoftRemediationDraftService
{
    /// <summary>
    /// Drafts an artifact from a triage request. <paramref name="request"/>.<see cref="LoftRemediationDraftRequest.Kind"/>
    /// governs which artifact is built and what request fields are required;
    /// see that property's documentation for the fail-closed behavior.
    /// </summary>
    Task<Result<LumenToolResult>> DraftAsync(
        LoftRemediationDraftRequest request,
        CancellationToken ct = default);
}
