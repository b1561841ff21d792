using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Belrorex.Loft.Analytics;
using Xunit;

namespace Belrorex.Tests.Analytics;

public class SqliteAnalyticsQueryTests
{
    [Fact]
    public async Task Hourly_metrics_are_aggregated_and_answered_by_the_query_engine()
    {
        var dataSource = $"Data Source={Path.Combine(Path.GetTempPath(), $"metrics-{Guid.NewGuid():N}.db")}";
        using var connection = new SqliteConnection(dataSource);
        connection.Open();
        var hour = DateTime.UtcNow; // the current hour counts while Until falls inside it
        var bucket = hour.ToString("yyyy-MM-dd HH:00");
        using (var seed = connection.CreateCommand())
        {
            // The metrics store's hourly table, with traffic for two interfaces in one hour.
            seed.CommandText = """
                CREATE TABLE loft_hourly_metrics (hour_bucket TEXT NOT NULL, interface_id TEXT NOT NULL DEFAULT '',
                    messages_processed INTEGER NOT NULL DEFAULT 0, errors INTEGER NOT NULL DEFAULT 0,
                    successes INTEGER NOT NULL DEFAULT 0, PRIMARY KEY (hour_bucket, interface_id));
                INSERT INTO loft_hourly_metrics VALUES (@b, 'ADT_IN', 40, 6, 34), (@b, 'ORU_IN', 10, 9, 1);
                """;
            seed.Parameters.AddWithValue("@b", bucket);
            seed.ExecuteNonQuery();
        }

        var aggregator = new SqliteAnalyticsAggregationService(connection, NullLogger<SqliteAnalyticsAggregationService>.Instance);
        await aggregator.StartAsync(CancellationToken.None);
        // The aggregator runs on its own thread, so the engine reads through a second connection.
        using var readConnection = new SqliteConnection(dataSource);
        readConnection.Open();
        var engine = new SqliteAnalyticsQueryEngine(readConnection, new KAnonymityFilter(5), NullLogger<SqliteAnalyticsQueryEngine>.Instance);
        try
        {
            var query = new TimeSeriesQuery
            {
                Since = hour.AddHours(-1), Until = DateTimeOffset.UtcNow, Granularity = "1h", Metric = "messages_failed",
            };
            var series = await engine.QueryTimeSeriesAsync(query);
            for (var i = 0; i < 100 && (series.IsFailure || series.Value.DataPoints.Count == 0); i++)
            {
                await Task.Delay(100);
                series = await engine.QueryTimeSeriesAsync(query);
            }
            var top = await engine.QueryTopNAsync(new TopNQuery
            {
                Since = hour.AddHours(-1), Until = DateTimeOffset.UtcNow, Metric = "messages_total", N = 5,
            });

            var page = await engine.QueryFilteredAsync(new FilterQuery
            {
                Since = hour.AddHours(-1), Until = DateTimeOffset.UtcNow, Limit = 1,
            });

            Assert.Equal(15, Assert.Single(series.Value.DataPoints).Value);
            Assert.Equal(["ADT_IN", "ORU_IN"], top.Value.Items.Select(i => i.InterfaceName));
            // A page of one still reports both interfaces as the total.
            Assert.Equal("ADT_IN", Assert.Single(page.Value.Rows).InterfaceName);
            Assert.Equal(2, page.Value.TotalCount);
        }
        finally
        {
            await aggregator.StopAsync(CancellationToken.None);
        }
    }
}
