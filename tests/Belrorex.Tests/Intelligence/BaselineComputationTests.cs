using Microsoft.Extensions.Logging.Abstractions;
using Belrorex.Loft.Intelligence;
using Belrorex.Loft.Metrics;
using Xunit;

namespace Belrorex.Tests.Intelligence;

public class BaselineComputationTests : IDisposable
{
    private readonly string _db = Path.Combine(Path.GetTempPath(), "belrorex-baseline-" + Guid.NewGuid().ToString("N") + ".db");

    public void Dispose() => File.Delete(_db);

    [Fact]
    public async Task A_stored_baseline_flags_a_volume_spike_at_a_learned_hour_and_not_normal_traffic()
    {
        // As AddLoftIntelligence joins them: the service over the SQLite repository and the engine.
        var repository = new BaselineSqliteRepository($"Data Source={_db};Pooling=False", NullLogger<BaselineSqliteRepository>.Instance);
        await repository.InitializeAsync();
        var service = new BaselineService(repository, new BaselineComputationEngine(), NullLogger<BaselineService>.Instance);

        // Three weeks of hourly traffic: 98, 100 or 102 messages an hour with 2 errors.
        var start = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        var hourly = Enumerable.Range(0, 21 * 24).Select(i => new HourlyMetricsBucket
        {
            Hour = start.AddHours(i),
            MessagesProcessed = 98 + 2 * (i / 24 % 3),
            Errors = 2,
            Successes = 96 + 2 * (i / 24 % 3),
        }).ToList();

        var computed = await service.ComputeAndSaveBaselineAsync("adt-in", hourly);
        Assert.True(computed.IsSuccess);
        Assert.True(computed.Value.IsValid);

        var tuesdayTen = new DateTime(2026, 3, 24, 10, 0, 0, DateTimeKind.Utc);
        var spike = await service.CheckAgainstStoredBaselineAsync(new MetricsSnapshot("adt-in", tuesdayTen, 500, 10, 2.0));
        var normal = await service.CheckAgainstStoredBaselineAsync(new MetricsSnapshot("adt-in", tuesdayTen, 100, 2, 2.0));

        var deviation = Assert.Single(spike);
        Assert.Equal("Volume", deviation.MetricName);
        Assert.Equal("above", deviation.Direction);
        Assert.Equal(100, deviation.ExpectedMean, 0);
        Assert.Empty(normal);
    }
}
