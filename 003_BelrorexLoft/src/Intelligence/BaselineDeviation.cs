/*
 * Immutable record of one metric reading, set against its expected mean and standard deviation.
 */
namespace Belrorex.Loft.Intelligence;

public record BaselineDeviation
{
    /// <summary>
    /// Required members must be set in every object initializer, or compilation fails.
    /// </summary>
    public required string MetricName { get; init; }
    public double ObservedValue { get; init; }
    public double ExpectedMean { get; init; }
    public double StandardDeviation { get; init; }
    public double ZScore { get; init; }
    public required string Direction { get; init; }
    public required string Severity { get; init; }
}
