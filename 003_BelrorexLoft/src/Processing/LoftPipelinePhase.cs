namespace Belrorex.Loft.Processing;

/// <summary>
/// Ordered phases in Loft file processing where custom stages can run.
/// </summary>
public enum LoftPipelinePhase
{
    /// <summary>After validation results are available; before message type extraction.</summary>
    PostValidation,

    /// <summary>After message type extraction (RxNetTap emission already executed).</summary>
    PostHeaderExtraction,

    /// <summary>After metrics are recorded (success or validation failure).</summary>
    PostMetrics,

    /// <summary>When validation fails, before metrics error record.</summary>
    ValidationFailure
}
