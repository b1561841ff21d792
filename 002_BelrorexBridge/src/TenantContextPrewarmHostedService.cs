using Belrorex.Loft.Security;

namespace Belrorex.Bridge;

/// <summary>
/// Reaches the package limit store once at start-up (reading the "free" package's limits), so a
/// misconfigured or unreachable store shows in the log before the first request rather than on it.
/// </summary>
public sealed class TenantContextPrewarmHostedService : IHostedService
{
    /// <summary>The package whose limits are read to warm the store.</summary>
    public const string PrewarmPackage = "free";

    private readonly IPackageLimitProvider _limits;
    private readonly ILogger<TenantContextPrewarmHostedService> _logger;

    public TenantContextPrewarmHostedService(IPackageLimitProvider limits, ILogger<TenantContextPrewarmHostedService> logger)
    {
        _limits = limits;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            var limits = await _limits.GetLimitsAsync(PrewarmPackage, cancellationToken);
            _logger.LogInformation("Package limit store reached; {Count} limit(s) for package {Package}", limits.Count, PrewarmPackage);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Package limit store could not be reached at start-up");
        }
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
