namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>
/// Has the active AI provider retell a triage finding's procedural fix in plain language.
/// </summary>
public interface ITriageNarrationService
{
    /// <summary>
    /// The narrated fix, or a failure when no provider is configured or the provider gives no answer.
    /// </summary>
    Task<Result<TriageNarrationResult>> NarrateAsync(
        TriageNarrationRequest request,
        CancellationToken cancellationToken = default);
}
