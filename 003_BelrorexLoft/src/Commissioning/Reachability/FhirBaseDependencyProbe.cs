using System.Text.Json;
using Belrorex.Core;
using Belrorex.Loft.Commissioning.Health;

namespace Belrorex.Loft.Commissioning.Reachability;

// ─────────────────────────────────────────────────────────────────────────
// The FHIR-base probe. One GET of {base}/metadata carrying no
// credential and no account header. A 200 with a CapabilityStatement is Up,
// with that statement's identity for display. A 401/403 is Unauthenticated
// now because the workload identity is not part of this declaration.
//
// Retired where the old path was reached through the gateway: declared
// resource endpoints (.../FHIR/<Resource>) are prefix-routed by the Kong
// literal `/FHIR` per family — a read now tests the scaffolding, not the
// data. Nothing here crosses Ignition.
// ─────────────────────────────────────────────────────────────────────────

public sealed class FhirBaseDependencyProbe : IDependencyReachabilityProbe
{
    private readonly IFhirProbeTransport _transport;
    private readonly IDependencyTargetGuard _targets;

    public FhirBaseDependencyProbe(IFhirProbeTransport transport, IDependencyTargetGuard? targets = null)
    {
        _transport = transport;
        _targets = targets ?? new DependencyTargetGuard();
    }

    public LoftDependencyKind Kind => LoftDependencyKind.FhirBase;

    public async Task<DependencyObservation> ObserveAsync(
        LoftDependency dependency, DependencyProbeContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dependency);
        cancellationToken.ThrowIfCancellationRequested();

        var admitted = _targets.Validate(dependency);
        // A declaration of another kind gets the same INVALID code as a target that fails
        // admission. Unlike the datastore probe, the guard's own error code is not passed through.
        if (admitted.IsFailure || dependency.Kind != Kind)
        {
            return DependencyObservation.NotObserved(dependency, context.NowUtc,
                "LOFT_DEPENDENCY_TARGET_INVALID",
                "The FHIR dependency declaration is not an admitted HTTP(S) base.");
        }
        // The guard's returned declaration replaces the input, so the request uses the admitted
        // Target rather than the stored one.
        dependency = admitted.Value;

        var response = await _transport.GetAsync(
            new FhirProbeRequest(dependency.Target!, "metadata",
                context.RequestTimeout), cancellationToken).ConfigureAwait(false);

        // Truncates to whole milliseconds. For example, 12.9 ms reports as 12.
        var ms = (int)response.Elapsed.TotalMilliseconds;

        // Transport failure before any status line — the base address did
        // not answer at all (DNS, refused, TLS).
        if (!response.Succeeded)
        {
            return DependencyObservation.Down(
                dependency, context.NowUtc,
                response.FailureReason ?? "The base did not answer a CapabilityStatement read.");
        }

        // Checked before the 2xx test, so 401 and 403 report Unauthenticated and never Down.
        if (response.StatusCode is 401 or 403)
        {
            return DependencyObservation.Unauthenticated(
                dependency, context.NowUtc,
                $"The base answered {response.StatusCode} to an unauthenticated CapabilityStatement read.");
        }

        // Any other non-2xx, including redirects, is Down. A server answering 3xx for metadata is
        // not followed here.
        if (response.StatusCode is not (>= 200 and <= 299))
        {
            return DependencyObservation.Down(
                dependency, context.NowUtc,
                $"The base answered {response.StatusCode} for its metadata request.");
        }

        // Frame the 200 BEFORE it becomes Up. Awaiting a
        // response and reading a body are not the same observation.
        var capability = response is { BodyUnavailable: false }
            ? ReadCapabilityIdentity(response.Body)
            : null;
        if (capability is null)
        {
            return DependencyObservation.Up(dependency, context.NowUtc, ms) with
            {
                LimitCode = "LOFT_REACHABILITY_CAPABILITY_UNREADABLE",
                Detail = "The base answered, and what came back is not a readable "
                         + "CapabilityStatement. Something is at the address; whether it is "
                         + "still the FHIR server is not established."
            };
        }
        return DependencyObservation.Up(dependency, context.NowUtc, ms, capability);
    }

    // The identity the statement declares for itself: implementation name and
    // FHIR version. Server-declared prose, read-only, never interpreted here.
    private static string? ReadCapabilityIdentity(string? body)
    {
        // Empty or whitespace bodies return null without attempting a parse.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body!);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // The resourceType comparison is ordinal and case-sensitive, so "capabilitystatement"
            // is refused.
            if (!root.TryGetProperty("resourceType", out var rt) ||
                rt.ValueKind != JsonValueKind.String ||
                !string.Equals(rt.GetString(), "CapabilityStatement", StringComparison.Ordinal))
            {
                return null; // a 200 that is not a CapabilityStatement
            }
            // Missing or non-string fields become "unstated" instead of failing. A statement
            // without fhirVersion or software.name is still identified. For example:
            // "fhirVersion=4.0.1; software=unstated".
            var version = root.TryGetProperty("fhirVersion", out var fv)
                && fv.ValueKind == JsonValueKind.String ? fv.GetString() : "unstated";
            var name = root.TryGetProperty("software", out var sw) && sw.ValueKind == JsonValueKind.Object
                && sw.TryGetProperty("name", out var swName) && swName.ValueKind == JsonValueKind.String
                    ? swName.GetString()
                    : "unstated";
            return $"fhirVersion={version}; software={name}";
        }
        catch (JsonException)
        {
            // Only JsonException is caught. A valid JSON body that is not an object returns null
            // through the earlier checks.
            return null; // a 200 that is not JSON at all
        }
    }
}
