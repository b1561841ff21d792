namespace Belrorex.Loft.Commissioning.Drift;

/// <summary>
/// Evaluates one observation of a commission's metadata into a drift sweep.
/// </summary>
public interface IMetadataDriftEvaluator
{
    /// <summary>
    /// A pure evaluation that persists nothing; storing the baseline, throttle state and run is
    /// left to the caller.
    /// </summary>
    MetadataDriftSweep Evaluate(
        LoftCommission commission,
        EndpointMetadataObservation observation,
        DateTimeOffset nowUtc);
}
