namespace Belrorex.Loft.Alerts;

/// <summary>
/// An alert raised by Loft: a validation failure, a flow or volume anomaly, a rule firing or
/// any other finding that is routed to the alert providers and stored in the metrics store.
/// Every initializer sets the required members; Details starts empty rather than null.
/// </summary>
public record LoftAlert
{
    /// <summary>The file or source the alert is about; empty when it concerns no single file.</summary>
    public required string FilePath { get; init; }

    /// <summary>"Critical", "Error", "Warning", "Information" or "Resolved".</summary>
    public required string Severity { get; init; }

    /// <summary>One-line description of the condition.</summary>
    public required string Summary { get; init; }

    /// <summary>When the condition was observed.</summary>
    public required DateTime Timestamp { get; init; }

    /// <summary>Number of errors the alert reports.</summary>
    public required int ErrorCount { get; init; }

    /// <summary>Number of warnings the alert reports.</summary>
    public required int WarningCount { get; init; }

    /// <summary>HL7 message type (e.g. ORU^R01) or the alert's sub-type.</summary>
    public string? MessageType { get; init; }

    /// <summary>MSH-3 sending application of the message that raised the alert.</summary>
    public string? SendingApplication { get; init; }

    /// <summary>Interface the alert belongs to.</summary>
    public string? InterfaceId { get; init; }

    /// <summary>Machine-readable kind, e.g. "flow-absence", "deviation", "dead-interface".</summary>
    public string? AlertKind { get; init; }

    /// <summary>Human-readable detail lines.</summary>
    public List<string> Details { get; init; } = [];

    /// <summary>Original message and validation findings; kept on the device only.</summary>
    public AlertStructuredDetails? StructuredDetails { get; init; }
}
