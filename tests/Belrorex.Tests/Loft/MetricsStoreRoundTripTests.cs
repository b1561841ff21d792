using Belrorex.Loft.Acceptance;
using Belrorex.Loft.Alerts;
using Belrorex.Loft.Metrics;
using Xunit;

namespace Belrorex.Tests.Loft;

public class MetricsStoreRoundTripTests
{
    [Fact]
    public async Task Metrics_alerts_and_acceptance_survive_reopening_the_sqlite_file()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("loft-metrics").FullName, "metrics.db");
        var dispatchedAt = DateTime.UtcNow.AddMinutes(-1);
        var key = new AcceptanceKey("ADT1", "LAB", "HL7v2", "ADT^A01");

        using (var store = new SqliteLoftMetricsStore($"Data Source={path};Pooling=false"))
        {
            await store.InitializeAsync();
            await store.RecordSuccessAsync("/in/a.hl7", "ADT^A01");
            await store.RecordErrorAsync("/in/b.hl7", 3, "ADT^A01");
            await store.RecordAlertAsync(new LoftAlert
            {
                FilePath = "/in/b.hl7", Severity = "Error", Summary = "Validation failed", Timestamp = DateTime.UtcNow,
                ErrorCount = 3, WarningCount = 0, MessageType = "ADT^A01", AlertKind = "content-validation",
                InterfaceId = "ADT1", Details = ["PID-3 missing"]
            });
            Assert.True(await store.RecordDispatchAsync(key, "MSG0001", dispatchedAt, pendingBudget: 10));
            Assert.Equal(AcceptanceRecordingResult.Matched, await store.RecordAnswerObservationAsync(
                key with { Partner = AcceptanceKey.UnknownPartner }, "MSG0001", "obs-1", dispatchedAt.AddSeconds(2),
                AcceptanceOutcome.Accepted, "AA"));
        }

        using var reopened = new SqliteLoftMetricsStore($"Data Source={path};Pooling=false");
        await reopened.InitializeAsync();
        var metrics = await reopened.GetMetricsAsync();
        Assert.Equal(2, metrics.TotalMessagesProcessed);
        Assert.Equal(3, metrics.TotalErrors);
        Assert.Equal(1, metrics.TotalSuccesses);

        var alert = Assert.Single(await reopened.GetRecentAlertsAsync(TimeSpan.FromHours(1)));
        Assert.Equal("content-validation", alert.AlertKind);
        Assert.Equal("ADT1", alert.InterfaceId);
        Assert.Equal(["PID-3 missing"], alert.Details);

        var bucket = Assert.Single(await reopened.GetAcceptanceHourlyAsync(key, dispatchedAt.AddHours(-1)));
        Assert.Equal(1, bucket.Dispatched);
        Assert.Equal(1, bucket.Accepted);
        Assert.Equal(1, bucket.AckLatencyCount);
        Assert.Equal(0, await reopened.GetPendingCountAsync());
    }
}
