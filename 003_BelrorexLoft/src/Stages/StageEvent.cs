namespace Belrorex.Loft.Stages;

using Belrorex.Loft.Correlation;

// spec#ILM-41/stage-event-contract
// spec#ILM-42/stage-query-contract
public record StageEvent(
    // spec#ILM-41/stage-event-contract/shape
    string InterfaceId,
    InterfaceStage Stage,
    CorrelationKey CorrelationKey,
    DateTimeOffset ObservedAt,
    string SourceType,
    IReadOnlyDictionary<string, string> Metadata);
