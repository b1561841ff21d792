/*
 * Abstract base record with the patient and timestamp that every compliance event must supply.
 */
using System;

namespace Belrorex.Loft.Compliance.Models;

public abstract record ComplianceEvent
{
    public required string PatientId { get; init; }
    public required DateTimeOffset Timestamp { get; init; }
    public string? MessageType { get; init; }
}
