/*
 * Turns classified deviations into deduplicated fingerprint records and passes query, auto-close
 * and suppress requests through to the repository. RecordDeviationAsync looks up the generated key
 * first. On a hit it asks the repository to bump the stored count and last-seen time, and returns
 * a locally updated copy marked as not new. On a miss it builds an Open fingerprint with a count
 * of 1 and saves it. The remaining methods are thin pass-throughs; CloseInactiveFingerprintsAsync
 * only turns a relative threshold into an absolute UTC cutoff.
 */
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Service for recording, querying, and managing deviation fingerprints.
/// Coordinates fingerprint key generation, occurrence recording, and lifecycle transitions.
/// </summary>
public sealed class FingerprintService : IFingerprintService
{
    /// <summary>
    /// Holds all fingerprint state; every method here reads or writes through it rather than
    /// caching anything locally.
    /// </summary>
    private readonly IFingerprintRepository _repository;
    private readonly ILogger<FingerprintService> _logger;

    public FingerprintService(
        IFingerprintRepository repository,
        ILogger<FingerprintService> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    /// <summary>
    /// Records a classified deviation, creating or updating a fingerprint.
    /// </summary>
    public async Task<(bool WasNew, DeviationFingerprint Fingerprint)> RecordDeviationAsync(
        ClassifiedDeviation deviation,
        string interfaceId,
        CancellationToken ct = default)
    {
        // The generated key is the lookup identity: deviations that produce equal keys are counted
        // against one stored fingerprint.
        var key = FingerprintKeyGenerator.Generate(deviation);
        var existing = await _repository.GetFingerprintAsync(key, ct);

        if (existing is not null)
        {
            // A single timestamp feeds both the stored last-seen value and the returned copy, so
            // the two agree.
            var now = DateTime.UtcNow;
            await _repository.IncrementOccurrenceCountAsync(key, now, ct);
            // The result is derived with `with` from the record read before the increment rather
            // than re-read, so a stored count of 4 comes back as 5.
            var updated = existing with { OccurrenceCount = existing.OccurrenceCount + 1, LastSeenAt = now };
            _logger.LogDebug("Fingerprint {Key} occurrence #{Count}", key, updated.OccurrenceCount);
            return (false, updated);
        }

        // InterfaceId and the descriptive fields are set only on creation; later occurrences leave
        // the first values in place.
        var fingerprint = new DeviationFingerprint
        {
            FingerprintKey = key,
            InterfaceId = interfaceId,
            Type = deviation.Type,
            FieldPath = deviation.FieldPath,
            Severity = deviation.Severity,
            Description = deviation.Description,
            ExpectedPattern = deviation.ExpectedPattern,
            ObservedPattern = deviation.ObservedPattern,
            Status = FingerprintStatus.Open,
            OccurrenceCount = 1,
            FirstSeenAt = DateTime.UtcNow,
            LastSeenAt = DateTime.UtcNow
        };

        await _repository.SaveFingerprintAsync(fingerprint, ct);
        _logger.LogInformation(
            "New deviation fingerprint [{Key}] type={Type} severity={Severity} on {InterfaceId}",
            key, deviation.Type, deviation.Severity, interfaceId);
        return (true, fingerprint);
    }

    /// <summary>
    /// Queries fingerprints matching specified criteria.
    /// </summary>
    public Task<IReadOnlyList<DeviationFingerprint>> GetFingerprintsAsync(FingerprintQuery query, CancellationToken ct = default) =>
        _repository.QueryFingerprintsAsync(query, ct);

    /// <summary>
    /// Transitions fingerprints inactive for more than the threshold to Closed.
    /// </summary>
    public Task CloseInactiveFingerprintsAsync(TimeSpan inactivityThreshold, CancellationToken ct = default)
    {
        // A 7-day threshold gives a cutoff 7 days before now; Open fingerprints last seen before
        // that instant are closed.
        var cutoff = DateTime.UtcNow - inactivityThreshold;
        return _repository.CloseInactiveFingerprintsAsync(cutoff, ct);
    }

    /// <summary>
    /// Suppresses a fingerprint.
    /// </summary>
    public Task SuppressFingerprintAsync(string fingerprintKey, CancellationToken ct = default) =>
        _repository.SuppressFingerprintAsync(fingerprintKey, ct);
}
