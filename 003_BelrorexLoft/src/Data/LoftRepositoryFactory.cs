/*
 * Supplies the metrics store and an optional repository, and hands out the repository only while a
 * PostgreSQL connection string is non-empty.
 */
using Belrorex.Loft.Metrics;

namespace Belrorex.Loft.Data;

public sealed class LoftRepositoryFactory : ILoftRepositoryFactory
{
    private readonly LoftDataConfiguration _config;
    private readonly ILoftMetricsStore _metricsStore;
    private readonly ILoftRepository? _repository;

    public LoftRepositoryFactory(LoftDataConfiguration config, ILoftMetricsStore metricsStore, ILoftRepository? repository = null)
    {
        _config = config;
        _metricsStore = metricsStore;
        _repository = repository;
    }

    public bool IsPostgresConfigured => !string.IsNullOrEmpty(_config.PostgresConnectionString);

    public ILoftMetricsStore GetMetricsStore() => _metricsStore;

    /// <summary>
    /// Yields null when the connection string is empty or missing, or when no repository was
    /// injected, so callers must check for null.
    /// </summary>
    public ILoftRepository? GetRepository() => !IsPostgresConfigured ? null : _repository;
}
