/*
 * Immutable scheduled-report request; Name and CronExpression are required, other fields have
 * defaults.
 */
using System;
using System.Collections.Generic;

namespace Belrorex.Bridge.Contracts
{
    public record ScheduleReportRequest
    {
        public Guid OrgId { get; init; }

        public required string Name { get; init; }

        public required string CronExpression { get; init; }

        public string Template { get; init; } = "overview";

        public Guid? InterfaceId { get; init; }

        /// <summary>
        /// Defaults to 24 when omitted.
        /// </summary>
        public int LookbackHours { get; init; } = 24;

        /// <summary>
        /// Initialised empty, not null, so it can be enumerated unchecked.
        /// </summary>
        public List<string> Recipients { get; init; } = new List<string>();

        public string Format { get; init; } = "html";
    }
}
