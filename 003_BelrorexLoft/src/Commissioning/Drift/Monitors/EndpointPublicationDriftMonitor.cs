/*
 * Turns the publication part of two observations into at most one finding, about either
 * reachability or the class of HTTP status the metadata endpoint answers with. Compare settles
 * reachability transitions first, each returning early. Only when the endpoint answered in both
 * sweeps does it compare status classes. Describe and Status format the prior and current values
 * shown in each finding.
 */
namespace Belrorex.Loft.Commissioning.Drift.Monitors;

/// <summary>
/// Detects the commissioned endpoint dropping off the air and coming back, and a change in the class of status its
/// metadata publication answers with. A stop or a non-success status is Breaking; a recovery is Benign.
/// </summary>
public sealed class EndpointPublicationDriftMonitor : IMetadataDriftMonitor
{
    /// <inheritdoc />
    public string Family => "endpoint-publication";

    /// <inheritdoc />
    public IReadOnlyList<string> CoveredAssertionKinds { get; } =
        ["capability", "protocol", "interaction", "search", "profile", "security"];

    /// <inheritdoc />
    public bool ObservesSurface(EndpointMetadataObservation observation) => observation.Publication is not null;

    /// <inheritdoc />
    public IReadOnlyList<MetadataDriftFinding> Compare(
        EndpointMetadataObservation baseline,
        EndpointMetadataObservation current,
        MetadataDriftContext context)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(current);

        List<MetadataDriftFinding> findings = new();
        EndpointPublicationObservation before = baseline.Publication;
        EndpointPublicationObservation after = current.Publication;

        // For reachable then unreachable, the transport failure text goes into the summary, or "no
        // response" when it is absent, and no status comparison follows.
        if (before.Reachable && !after.Reachable)
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_ENDPOINT_UNREACHABLE",
                Classification = MetadataDriftClassification.Breaking,
                Summary = $"The commissioned endpoint stopped answering: {after.TransportFailure ?? "no response"}.",
                Subject = context.Artifact.Endpoint.BaseUrl,
                PriorValue = Describe(before),
                CurrentValue = Describe(after),
            });
            return findings;
        }

        if (!before.Reachable && after.Reachable)
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_ENDPOINT_RECOVERED",
                Classification = MetadataDriftClassification.Benign,
                Summary = "The commissioned endpoint is answering again.",
                Subject = context.Artifact.Endpoint.BaseUrl,
                PriorValue = Describe(before),
                CurrentValue = Describe(after),
            });
            return findings;
        }

        if (!before.Reachable)
        {
            // Unreachable in both sweeps: nothing about its publication changed, so there is nothing to report.
            return findings;
        }

        // Only the hundreds digit is compared: 200 then 204 gives no finding, 200 then 503 (class
        // 2 to 5) is Breaking, and 404 then 200 is Benign. Any move to a non-2xx class is
        // Breaking, including a move between non-success classes such as 404 to 500.
        if (StatusClass(before.StatusCode) != StatusClass(after.StatusCode))
        {
            bool breaking = StatusClass(after.StatusCode) != 2;
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_PUBLICATION_STATUS_CHANGED",
                Classification = breaking ? MetadataDriftClassification.Breaking : MetadataDriftClassification.Benign,
                Summary = breaking
                    ? $"The metadata endpoint now answers {Status(after.StatusCode)}, " +
                      $"where it answered {Status(before.StatusCode)} at baseline."
                    : $"The metadata endpoint answers {Status(after.StatusCode)} again, " +
                      $"where it answered {Status(before.StatusCode)} at baseline.",
                Subject = context.Artifact.Endpoint.BaseUrl,
                PriorValue = Status(before.StatusCode),
                CurrentValue = Status(after.StatusCode),
            });
        }

        return findings;
    }

    /// <summary>
    /// A missing status maps to class 0, so it differs from every real status class and never
    /// counts as success.
    /// </summary>
    private static int StatusClass(int? statusCode) => (statusCode ?? 0) / 100;

    /// <summary>
    /// The status is formatted with the invariant culture so the text does not vary with the host's
    /// locale.
    /// </summary>
    private static string Status(int? statusCode) => statusCode?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "no status";

    /// <summary>
    /// Unreachable observations are described by their transport failure text. Reachable ones read
    /// like "HTTP 200 (application/fhir+json)", with the parenthesised content type left out when
    /// it is null or empty.
    /// </summary>
    private static string Describe(EndpointPublicationObservation observation)
    {
        if (!observation.Reachable)
        {
            return observation.TransportFailure ?? "unreachable";
        }

        var contentType = observation.ContentType;
        return "HTTP " + Status(observation.StatusCode) + (contentType is { Length: > 0 } ? " (" + contentType + ")" : string.Empty);
    }
}
