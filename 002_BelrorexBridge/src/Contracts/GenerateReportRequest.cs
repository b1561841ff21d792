/*
 * Immutable request naming, by ScheduleId, the report schedule to generate.
 */
using System;

namespace Belrorex.Bridge.Contracts
{
    public record GenerateReportRequest
    {
        public Guid ScheduleId { get; init; }
    }
}
