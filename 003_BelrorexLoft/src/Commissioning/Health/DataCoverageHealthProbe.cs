using Belrorex.Core.Domain.Conformance.Readiness;

namespace Belrorex.Loft.Commissioning.Health;

/// <summary>
/// The first monitor family: resource presence, search behavior, and
/// admitted canonical data shape.
///
/// This is the readiness gate's standing run, repeated against a
/// commissioned endpoint. It observes exactly three things, in order of
/// how little they assume:
///
/// • the endpoint still answers a search for the resource type,
/// • that search still returns a Bundle, and
/// • the instances it returns still have the commissioned shape.
///
/// What this family deliberately does NOT do:
/// • read any specific instance (so it writes nothing back and needs no
///   instance-specific consent beyond the commissioned canary),
/// • evaluate must-support slices or reference resolution,
/// • reclassify a must-support miss. The severity was set at commissioning;
///   a degraded reference or a moved version-source endpoint is a CAPABILITY
///   change that reaches the public list only through re-certification,
///   never through a monitor.
/// </summary>
public sealed class DataCoverageHealthProbe : ICommissionHealthProbe
{
    public const string Family = "data-coverage";

    private readonly IFhirProbeTransport _transport;

    // Claimed kinds are mapped to the ONE signal this family can observe
    // from outside: a Bundle answering a search. A kind the mapping does not
    // know is left unclaimed and surfaces as a coverage limit rather than
    // being guessed at.
    private static readonly HashSet<string> ClaimedKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        "profile", "search", "mustsupport", "missing-data", "reference", "interaction"
    };

    public DataCoverageHealthProbe(IFhirProbeTransport transport)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    public string FamilyId => Family;

    // A search is a read; this family never creates, edits, or deletes.
    public ProbeEffect Effect => ProbeEffect.Read;

    public bool Claims(CommissionedAssertion assertion)
    {
        ArgumentNullException.ThrowIfNull(assertion);
        // Assertions owned by the prior-auth workflow family or the bulk-job
        // family are watched there, so the families partition the kind
        // instead of both claiming it.
        return ClaimedKinds.Contains(assertion.Kind)
            && !PriorAuthWorkflowHealthProbe.OwnsAssertionId(assertion.AssertionId)
            && !BulkJobHealthProbe.OwnsAssertionId(assertion.AssertionId);
    }

    public async Task<IReadOnlyList<HealthObservation>> ObserveAsync(
        CommissionHealthProbeContext context,
        IReadOnlyList<CommissionedAssertion> assertions,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(assertions);

        var authorization = context.Authorization;
        var timeout = TimeSpan.FromSeconds(context.Schedule.RequestTimeoutSeconds);

        var observations = new List<HealthObservation>(assertions.Count);
        foreach (var assertion in assertions)
        {
            // Cancellation is checked between assertions; observations already made are lost when
            // it throws.
            ct.ThrowIfCancellationRequested();
            // Assertions run one at a time, so the endpoint sees at most one probe request from
            // this family at once.
            observations.Add(await ObserveOneAsync(
                context, assertion, authorization, timeout, ct).ConfigureAwait(false));
        }

        return observations;
    }

    private async Task<HealthObservation> ObserveOneAsync(
        CommissionHealthProbeContext context,
        CommissionedAssertion assertion,
        string? authorization,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // The resource type and search parameter come from the assertion id itself; an id that
        // does not parse is not observable rather than drifted.
        var target = AssertionTarget.Parse(assertion.AssertionId);
        if (target is null)
        {
            return new HealthObservation(
                assertion.AssertionId, Family, HealthObservationOutcome.NotObservable,
                "The assertion id names no FHIR resource type, so there is no search that would settle it.",
                TimeSpan.Zero);
        }

        var isSearchAssertion = assertion.Kind.Equals("search", StringComparison.OrdinalIgnoreCase);

        // A search kind re-runs THE SEARCH THAT WAS COMMISSIONED — exactly
        // { param:missing=false&_count=1 } against { type }. That makes it the
        // ONLY monitor that can say the capability has REGRESSED rather than
        // that a resource is empty.
        //
        // Every other data-coverage kind asks only whether a value is present
        // and whether the response still carries the commissioned shape, so it
        // runs the bare { type }?_count=1 search.
        var clause = isSearchAssertion ? target.SearchParameter : null;
        // For example, type Patient with clause birthdate gives
        // "Patient?birthdate:missing=false&_count=1"; a search kind with no parameter falls back
        // to "Patient?_count=1".
        var searchPath = clause is { Length: > 0 }
            ? $"{target.ResourceType}?{clause}:missing=false&_count=1"
            : $"{target.ResourceType}?_count=1";

        var response = await _transport.GetAsync(
            new FhirProbeRequest(context.Endpoint.BaseUrl, searchPath, timeout, authorization),
            ct).ConfigureAwait(false);

        if (!response.Succeeded)
        {
            // No answer is not evidence the data is wrong. A refused,
            // unreachable, or over-budget endpoint is its own limit, and
            // the commissioned evidence still stands until an ANSWER says
            // otherwise.
            return new HealthObservation(
                assertion.AssertionId, Family, HealthObservationOutcome.NotObservable,
                response.FailureReason ?? "The probe did not complete.", response.Elapsed);
        }

        // Only non-2xx statuses reach here; a transport failure returned before this as not
        // observable.
        if (response.StatusCode is < 200 or >= 300)
            // A search that no longer answers with success is the strongest
            // drift this family can see, and for a `search` kind it is a
            // DIRECT answer to the commissioned question. Other kinds still
            // refuse to call this a fail: the same loss also reads as a
            // revoked credential, a capability change, or the server
            // restarting mid-rotation.
            return isSearchAssertion
                ? new HealthObservation(
                    assertion.AssertionId, Family, HealthObservationOutcome.Drifted,
                    $"The commissioned search on {target.ResourceType}.{target.SearchParameter} " +
                    $"answered HTTP {response.StatusCode}; it was honored at commissioning.",
                    response.Elapsed, Code: "LOFT_HEALTH_SEARCH_REGRESSION")
                : new HealthObservation(
                    assertion.AssertionId, Family, HealthObservationOutcome.NotObservable,
                    $"The endpoint answered HTTP {response.StatusCode}.", response.Elapsed);

        if (response.BodyUnavailable)
        {
            // A Bundle too large to read whole is not a Bundle missing
            // resources. Saying "absent" here would mint a false alert
            // the data never warranted.
            return new HealthObservation(
                assertion.AssertionId, Family, HealthObservationOutcome.NotObservable,
                "The response body could not be admitted in full; its schema and coverage were not evaluated.",
                response.Elapsed);
        }

        // A null result means the body could not be read as a Bundle of this resource type, which
        // counts as schema drift because an answer did arrive.
        var bundle = BundleShape.Read(response.Body, target.ResourceType);
        if (bundle is null)
            return new HealthObservation(
                assertion.AssertionId, Family, HealthObservationOutcome.Drifted,
                $"The response to a {target.ResourceType} search is not a readable FHIR Bundle.",
                response.Elapsed, Code: "LOFT_HEALTH_SCHEMA_DRIFT");

        // Checked before the entries, so a non-searchset Bundle is reported for its type even if
        // its entries also mismatch.
        if (!bundle.IsSearchSet)
            return new HealthObservation(
                assertion.AssertionId, Family, HealthObservationOutcome.Drifted,
                $"A {target.ResourceType} search returned a Bundle of type " +
                $"'{bundle.BundleType ?? "(absent)"}' rather than a searchset.",
                response.Elapsed, Code: "LOFT_HEALTH_SCHEMA_DRIFT");

        // Any single entry of another resource type is drift; the detail gives the count, such as
        // "1 of 1 entries".
        if (bundle.MismatchedEntryTypes > 0)
            return new HealthObservation(
                assertion.AssertionId, Family, HealthObservationOutcome.Drifted,
                $"{bundle.MismatchedEntryTypes} of {bundle.EntryCount} entries in a {target.ResourceType} " +
                $"search are a different resource type.",
                response.Elapsed, Code: "LOFT_HEALTH_SCHEMA_DRIFT");

        // Emptiness is checked last, so an empty Bundle has already passed the searchset check.
        if (bundle.IsEmpty)
        {
            // An empty searchset is recorded as drift with its own failure
            // code, so the budget decides whether it becomes an alert.
            return new HealthObservation(
                assertion.AssertionId, Family, HealthObservationOutcome.Drifted,
                isSearchAssertion
                    ? $"The commissioned search on {target.ResourceType}.{target.SearchParameter} " +
                      "matched nothing; it matched at commissioning."
                    : $"{target.ResourceType} returned no instances; the assertion was " +
                      $"{assertion.LastStatus.ToString().ToLowerInvariant()} at commissioning.",
                response.Elapsed,
                Code: isSearchAssertion
                    ? "LOFT_HEALTH_SEARCH_REGRESSION"
                    : "LOFT_HEALTH_RESOURCE_ABSENT");
        }

        // Holding is reached only when the body was read in full, is a searchset, every entry
        // matches the type, and at least one is present.
        return new HealthObservation(
            assertion.AssertionId, Family, HealthObservationOutcome.Holding,
            $"{target.ResourceType} is populated and the response carries the commissioned shape.",
            response.Elapsed);
    }
}
