/*
 * Immutable compliance event records for admissions, discharges, orders and results, each
 * extending ComplianceEvent; orders and results both require an OrderId, so a result carries the
 * same key as its order.
 */
namespace Belrorex.Loft.Compliance.Models;

public record AdmissionEvent : ComplianceEvent
{
    /// <summary>
    /// Defaults to an empty list, so readers need not null-check when no codes are supplied.
    /// </summary>
    public IReadOnlyList<string> DiagnosisCodes { get; init; } = [];
    public string PatientClass { get; init; } = "I";
    public string? AgeGroup { get; init; }
    public string? Payer { get; init; }
}

public record DischargeEvent : ComplianceEvent
{
    public DateTimeOffset DischargeTimestamp { get; init; }
}

public record OrderEvent : ComplianceEvent
{
    public required string OrderId { get; init; }
    public string? Priority { get; init; } = "R";
    public string? LabType { get; init; }
}

public record ResultEvent : ComplianceEvent
{
    public required string OrderId { get; init; }
    public DateTimeOffset ResultTimestamp { get; init; }
}
