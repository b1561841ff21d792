using Cronos;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Belrorex.Loft.Compliance.Configuration;
using Belrorex.Loft.Compliance.Models;

namespace Belrorex.Loft.Compliance;

/// <summary>
/// Generates the configured compliance report types on the configured cron schedule (UTC). Each
/// run covers the <see cref="ComplianceConfiguration.LookbackDays"/> whole days before the run
/// day. The report service is scoped, so each run resolves it from a fresh scope.
/// </summary>
public sealed class ComplianceScheduler : BackgroundService
{
    private readonly ComplianceConfiguration _config;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ComplianceScheduler> _logger;

    public ComplianceScheduler(
        ComplianceConfiguration config,
        IServiceScopeFactory scopeFactory,
        ILogger<ComplianceScheduler> logger)
    {
        _config = config;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        CronExpression cron;
        try
        {
            cron = CronExpression.Parse(_config.CronExpression);
        }
        catch (CronFormatException ex)
        {
            _logger.LogWarning(ex, "Compliance schedule '{Cron}' is not a valid cron expression; no reports will be generated.",
                _config.CronExpression);
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            var next = cron.GetNextOccurrence(DateTime.UtcNow, TimeZoneInfo.Utc);
            if (next is null) return;

            try
            {
                var delay = next.Value - DateTime.UtcNow;
                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay, stoppingToken);
                await GenerateAsync(DateTime.UtcNow, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Scheduled compliance report failed.");
            }
        }
    }

    /// <summary>Generates the configured report types for the days before <paramref name="runAt"/>.</summary>
    internal async Task GenerateAsync(DateTime runAt, CancellationToken ct)
    {
        var lastDay = runAt.Date.AddDays(-1);
        var firstDay = runAt.Date.AddDays(-Math.Max(1, _config.LookbackDays));
        var request = new ComplianceReportRequest
        {
            Period = $"{firstDay:yyyy-MM-dd}/{lastDay:yyyy-MM-dd}",
            ReportTypes = _config.ReportTypes
        };

        await using var scope = _scopeFactory.CreateAsyncScope();
        var service = scope.ServiceProvider.GetRequiredService<IComplianceReportService>();
        var result = await service.GenerateReportAsync(request, ct);
        if (result.IsSuccess)
            _logger.LogInformation("Compliance report {Id} generated for {Period}.", result.Value, request.Period);
        else
            _logger.LogWarning("Compliance report for {Period} failed: {Error}", request.Period, result.Error);
    }
}
