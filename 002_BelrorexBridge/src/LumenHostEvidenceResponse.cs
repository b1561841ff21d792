/*
 * Immutable records carrying host evidence: configured and effective topology strings, an AI flag,
 * provider capability evidence, resource evidence and a capture time. Required members must be set
 * in each initializer; the records hold data only and compute nothing.
 */
namespace Belrorex.Bridge;

public sealed record LumenHostEvidenceResponse
{
    public required string ConfiguredTopology { get; init; }
    public required string EffectiveTopology { get; init; }
    public required bool AiEnabled { get; init; }
    public required LumenProviderEvidenceResponse Provider { get; init; }
    public required LumenResourceEvidenceResponse Resources { get; init; }
    public required DateTimeOffset CapturedAt { get; init; }
}

public sealed record LumenProviderEvidenceResponse
{
    public required string ProviderId { get; init; }
    public string? Model { get; init; }
    public required string Source { get; init; }
    public required bool CompletionHealthy { get; init; }
    public required bool ChatCompletion { get; init; }
    public required bool StructuredOutput { get; init; }
    public required bool NativeToolCalling { get; init; }
    public required bool MultiStep { get; init; }
    /// <summary>
    /// Passes are nullable while the required count is not, so an absent pass count stays distinct
    /// from zero.
    /// </summary>
    public int? MultiStepCanaryPasses { get; init; }
    public required int MultiStepCanaryRequired { get; init; }
    public int? ServedContextTokens { get; init; }
    public double? TimeToFirstTokenMilliseconds { get; init; }
    public double? SustainedTokensPerSecond { get; init; }
    public DateTimeOffset? ObservedAt { get; init; }
    public DateTimeOffset? StaleAfter { get; init; }
    /// <summary>
    /// IsStale is set by whoever builds the record; it is not derived from StaleAfter here.
    /// </summary>
    public required bool IsStale { get; init; }
    public string? Detail { get; init; }
}
