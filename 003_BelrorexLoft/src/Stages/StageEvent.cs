namespace Belrorex.Loft.Stages;

using Belrorex.Loft.Correlation;

public record StageEvent(
    string InterfaceId,
    InterfaceStage Stage,
    CorrelationKey CorrelationKey,
    DateTimeOffset ObservedAt,
    string SourceType,
    IReadOnlyDictionary<string, string> Metadata);
