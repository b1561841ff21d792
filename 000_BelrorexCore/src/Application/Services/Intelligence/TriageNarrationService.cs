using System.Text;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Services.Intelligence;

/// <summary>
/// Narrates a triage finding's procedural fix through the active AI provider. The fix and its
/// finding are sent as untrusted context; the provider is told to retell the fix, not to add steps.
/// </summary>
public sealed class TriageNarrationService : ITriageNarrationService
{
    private const string SystemPolicy =
        "You explain healthcare interface validation findings to integration analysts. " +
        "Retell the given procedural fix as a short, plain-language explanation of what to change and why. " +
        "Keep every step of the fix and add no new steps, fields or values.";

    private readonly IAIProviderResolver _resolver;

    public TriageNarrationService(IAIProviderResolver resolver)
    {
        _resolver = resolver;
    }

    /// <inheritdoc />
    public async Task<Result<TriageNarrationResult>> NarrateAsync(
        TriageNarrationRequest request,
        CancellationToken cancellationToken = default)
    {
        var provider = await _resolver.CreateProviderAsync(cancellationToken).ConfigureAwait(false);
        if (provider.IsFailure)
            return Result<TriageNarrationResult>.Failure(provider.Error);

        var analysis = await provider.Value.AnalyzeAsync(new AnalysisRequest
        {
            Prompt = "Narrate the procedural fix of this finding for an integration analyst.",
            Context = "ai_triage_narrate",
            SystemPolicy = SystemPolicy,
            UntrustedContext = BuildContext(request)
        }, cancellationToken).ConfigureAwait(false);
        if (analysis.IsFailure)
            return Result<TriageNarrationResult>.Failure(analysis.Error);

        var narrated = analysis.Value.Response.Trim();
        if (narrated.Length == 0)
            return Result<TriageNarrationResult>.Failure(Error.Create(
                "NARRATION_EMPTY", $"AI provider '{provider.Value.ProviderId}' returned no narration."));

        return Result<TriageNarrationResult>.Success(new TriageNarrationResult
        {
            NarratedFix = narrated,
            ProviderId = analysis.Value.ProviderId ?? provider.Value.ProviderId,
            TokensUsed = analysis.Value.TokensUsed
        });
    }

    private static string BuildContext(TriageNarrationRequest request)
    {
        var context = new StringBuilder();
        AppendLine(context, "Finding", request.FindingMessage);
        AppendLine(context, "Location", request.Location);
        AppendLine(context, "Standard", request.Standard);
        AppendLine(context, "Message type", request.MessageType);
        AppendLine(context, "What", request.ProceduralWhat);
        AppendLine(context, "Why", request.ProceduralWhy);
        AppendLine(context, "Fix", request.ProceduralFix);
        return context.ToString();
    }

    private static void AppendLine(StringBuilder context, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            context.Append(label).Append(": ").AppendLine(value.Trim());
    }
}
