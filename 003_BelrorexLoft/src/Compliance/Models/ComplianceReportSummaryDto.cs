/*
 * Summary of one compliance report: its id, period, report types and status.
 */
using System;
using System.Collections.Generic;

namespace Belrorex.Loft.Compliance.Models;

public record ComplianceReportSummaryDto
{
    public required string Id { get; init; }
    public required string Period { get; init; }
    public IReadOnlyList<string> ReportTypes { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Takes the UTC time at which the record is created, unless an initializer sets it.
    /// </summary>
    public DateTime GeneratedAt { get; init; } = DateTime.UtcNow;
    public required string Status { get; init; }
}
