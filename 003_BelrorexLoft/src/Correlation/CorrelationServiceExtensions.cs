using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Belrorex.Loft.Correlation;

/// <summary>
/// Extension methods for registering correlation services in DI container.
/// </summary>
public static class CorrelationServiceExtensions
{
    /// <summary>
    /// Add correlation services. Only registers if NpgsqlDataSource is available.
    /// When no database is configured, registers NoOpCorrelationEngine.
    /// </summary>
    public static IServiceCollection AddCorrelation(this IServiceCollection services)
    {
        // Key extractor is stateless and does not need NpgsqlDataSource; register unconditionally so
        // the placeholder pipeline can still extract spec-driven keys before persistence is wired.
        services.AddSingleton<ICorrelationKeyExtractor, CorrelationKeyExtractor>();

        // Only checks registrations already present, so a NpgsqlDataSource registered after this
        // call still leaves the no-op engine in place.
        if (services.Any(d => d.ServiceType == typeof(NpgsqlDataSource)))
        {
            services.AddSingleton<ICorrelationRepository, PostgresCorrelationRepository>();
            // The engine is scoped while the repository is a singleton; the engine holds no state
            // beyond those two dependencies.
            services.AddScoped<ICorrelationEngine, CorrelationEngine>();
        }
        else
        {
            services.AddSingleton<ICorrelationEngine, NoOpCorrelationEngine>();
        }

        return services;
    }
}

/// <summary>
/// No-op correlation engine for when no database is configured.
/// </summary>
internal sealed class NoOpCorrelationEngine : ICorrelationEngine
{
    /// <summary>
    /// Reports success with an empty trace so callers behave the same without a database; the label
    /// falls back to an empty string.
    /// </summary>
    public Task<Core.Result<PatientTrace>> TracePatientAsync(PatientTraceQuery query, CancellationToken ct = default)
        => Task.FromResult(Core.Result<PatientTrace>.Success(new PatientTrace
        {
            PatientId = query.PatientId ?? query.AccountNumber ?? query.ControlId ?? "",
            Events = Array.Empty<TraceEvent>(),
            Gaps = Array.Empty<SequenceGap>(),
            TotalSpan = TimeSpan.Zero
        }));

    public Task<Core.Result<IReadOnlyList<SequenceGap>>> DetectGapsAsync(GapDetectionQuery query, CancellationToken ct = default)
        => Task.FromResult(Core.Result<IReadOnlyList<SequenceGap>>.Success(Array.Empty<SequenceGap>()));

    public Task<Core.Result<IReadOnlyList<LatencyMeasurement>>> MeasureLatencyAsync(LatencyQuery query, CancellationToken ct = default)
        => Task.FromResult(Core.Result<IReadOnlyList<LatencyMeasurement>>.Success(Array.Empty<LatencyMeasurement>()));

    public IReadOnlyList<ExpectedSequence> GetExpectedSequences()
        => BuiltInSequences.All;
}
