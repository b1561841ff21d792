namespace Belrorex.Loft.Metrics
{
    /// <summary>
    /// Snapshot of process-local mission throughput counters. Counters reset on
    /// restart, so all values describe the period since the last process start.
    /// </summary>
    public record LoftMetrics
    {
        /// <summary>Total envelopes processed since process start.</summary>
        public long TotalMessagesProcessed { get; init; }
        
        /// <summary>Total errors encountered since process start.</summary>
        public long TotalErrors { get; init; }

        /// <summary>Total messages successfully processed since process start.</summary>
        public long TotalSuccesses { get; init; }

        /// <summary>Error rate as a percentage (0-100).</summary>
        public double ErrorRate => TotalMessagesProcessed > 0 
            ? (double)TotalErrors / TotalMessagesProcessed * 100.0 
            : 0.0;

        /// <summary>Most recent successful end-to-end mission, if any.</summary>
        public DateTime? LastMessageAt { get; init; }
        
        /// <summary>Most recent mission error, if any.</summary>
        public DateTime? LastErrorAt { get; init; }
        
        /// <summary>Process start timestamp.</summary>
        public DateTime StartedAt { get; init; }
        
        /// <summary>Uptime since process start.</summary>
        public TimeSpan Uptime => DateTime.UtcNow - StartedAt;
    }

    /// <summary>
    /// One bucket of aggregated mission counts for a single UTC hour.
    /// </summary>
    public record HourlyMetricsBucket
    {
        /// <summary>UTC hour the bucket represents.</summary>
        public DateTime Hour { get; init; }
        
        /// <summary>Count of envelopes processed in this hour.</summary>
        public long MessagesProcessed { get; init; }
        
        /// <summary>Count of errors in this hour.</summary>
        public long Errors { get; init; }
        
        /// <summary>Count of successes in this hour.</summary>
        public long Successes { get; init; }
    }

    /// <summary>
    /// Summary of a single retention sweep: how many rows of each kind were purged.
    /// </summary>
    public record RetentionResult(
        int MinuteRowsPurged,
        int HourlyRowsPurged,
        int DailyRowsPurged,
        int AlertRowsPurged,
        int FlowHourlyRowsPurged = 0,
        int FlowDailyRowsPurged = 0,
        int FlowSeriesRowsPurged = 0,
        int AcceptanceHourlyRowsPurged = 0,
        int AcceptanceReasonRowsPurged = 0,
        int AcceptanceSeriesRowsPurged = 0,
        int AcceptancePendingRowsPurged = 0,
        int ChangeMarkerRowsPurged = 0);
}
