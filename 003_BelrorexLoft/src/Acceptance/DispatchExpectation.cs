namespace Belrorex.Loft.Acceptance;

/// <summary>
/// Declares what a scenario expects to find intact after dispatch.
/// Keyed by correlation ID and counterparty.
/// </summary>
public sealed record DispatchExpectation
{
    /// <summary>The correlation ID that links this dispatch to its originating interchange.</summary>
    public string CorrelationId { get; init; }

    /// <summary>The counterparty entity this dispatch is addressed to.</summary>
    public string Counterparty { get; init; }

    /// <summary>
    /// The correlation scope this expectation applies to.
    /// The same business ID (e.g. PO-2026-042001) carries different semantic
    /// weight in different trading relationships.
    /// </summary>
    public string? CorrelationScope { get; init; }

    /// <summary>
    /// Hint for identifying the expected message class in the dispatch envelope.
    /// </summary>
    public string? MessageClassHint { get; init; }

    /// <summary>
    /// Only ID and counterparty are required; scope and hint stay null unless an object initializer
    /// sets them. Parameter names match the properties, so `this.` is required.
    /// </summary>
    public DispatchExpectation(string CorrelationId, string Counterparty)
    {
        this.CorrelationId = CorrelationId;
        this.Counterparty = Counterparty;
    }

    /// <summary>
    /// Yields only the two required values; scope and hint must be read directly.
    /// </summary>
    public void Deconstruct(out string CorrelationId, out string Counterparty)
    {
        CorrelationId = this.CorrelationId;
        Counterparty = this.Counterparty;
    }
}
