namespace Belrorex.Loft.Acceptance;

/// <summary>
/// Computes the learned acceptance baseline for one key from its trailing
/// hourly history. Rejection rate is modelled per hour — each usable hour is
/// one sample. Classified hours only: an hour with Unclassified &gt; 0 is
/// excluded from the rejection samples, so the baseline does not learn a hard
/// block as neutral. Every value on a usable hour is included, hard-block
/// hours included: a 100% hour is not an error. Latency is kept as a separate
/// sample set: an hour with zero acknowledged observations carries no latency
/// evidence and must not be learned as one.
/// </summary>
public sealed class AcceptanceBaselineLearner : IAcceptanceBaselineLearner
{
    /// <summary>
    /// Folds usable hourly buckets before the evaluated hour into one baseline.
    /// Hourly buckets strictly before evaluatedHourUtc are used; later
    /// history is ignored. Standard deviation is the sample standard
    /// deviation (n - 1 denominator).
    /// </summary>
    /// <param name="key">The acceptance key the history belongs to.</param>
    /// <param name="history">Trailing history for that key, any order.</param>
    /// <param name="evaluatedHourUtc">The hour being judged; only earlier hours are baseline.</param>
    /// <returns>The learned baseline, with zero means when no usable hour exists.</returns>
    public AcceptanceBaseline Learn(
        AcceptanceKey key,
        IReadOnlyList<AcceptanceHourlyBucket> history,
        DateTime evaluatedHourUtc)
    {
        // Strictly earlier hours only, so the hour being judged never feeds its own baseline.
        List<AcceptanceHourlyBucket> usable = history
            .Where(b => b.Hour < evaluatedHourUtc)
            .ToList();

        // The two averages divide by different denominators: the rejection
        // rate by the answered-hour count (a clean zero-bounce hour is a real
        // 0.0 observation, not missing evidence), latency by the latency-
        // bearing-hour count so an hour without acknowledgements is never
        // learned as a baseline of zero.
        List<double> answeredRates = usable
            .Where(b => b.Answered > 0 && b.Unclassified == 0)
            .Select(b => b.RejectionRate)
            .ToList();

        // Only hours with AckLatencyCount above zero are selected, so the null-forgiving unwrap
        // depends on such hours always carrying MeanLatencyMs.
        List<double> latencies = usable
            .Where(b => b.AckLatencyCount > 0)
            .Select(b => b.MeanLatencyMs!.Value)
            .ToList();

        var (meanRejection, stdRejection) = MeanAndStdDev(answeredRates);
        var (meanLatency, stdLatency) = MeanAndStdDev(latencies);

        return new AcceptanceBaseline
        {
            Key = key,
            MeanRejectionRate = meanRejection,
            RejectionRateStdDev = stdRejection,
            AnsweredHours = answeredRates.Count,
            AnsweredTotal = usable.Sum(b => b.Answered),
            MeanLatencyMs = meanLatency,
            LatencyStdDevMs = stdLatency,
            LatencyHours = latencies.Count,
        };
    }

    private static (double Mean, double StdDev) MeanAndStdDev(
        IReadOnlyList<double> samples)
    {
        // Average() throws on an empty sequence, so no usable hour yields zeros here.
        if (samples.Count == 0)
        {
            return (0.0, 0.0);
        }

        double mean = samples.Average();
        // With one sample the n - 1 denominator would be zero.
        if (samples.Count == 1)
        {
            return (mean, 0.0);
        }

        // For rates 0.1 and 0.3 the mean is 0.2, the variance is (0.01 + 0.01) / 1 = 0.02, and the
        // deviation is about 0.141.
        double variance = samples
            .Sum(s => (s - mean) * (s - mean)) / (samples.Count - 1);
        return (mean, Math.Sqrt(variance));
    }
}
