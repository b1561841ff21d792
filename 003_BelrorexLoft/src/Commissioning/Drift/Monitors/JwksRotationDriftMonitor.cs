/*
 * Holds two monitors, one for the published signing key set and one for redirects at the
 * commissioned base URL. The key monitor indexes both key sets by key id and first flags keys
 * whose parameters changed under an unchanged id. It then splits the ids into kept, withdrawn and
 * published. A full swap with no overlap yields one finding and nothing more; otherwise each added
 * and withdrawn key is reported. The redirect monitor checks every current hop for a foreign host
 * or a drop from https, then compares the overall chain with the baseline chain.
 */
using System.Linq;

namespace Belrorex.Loft.Commissioning.Drift.Monitors;

/// <summary>
/// Compares the published signing key set. Tokens carry a key id, and
/// validators cache the keys behind those ids rather than refetching the set
/// on every use, so a rotation done wrong strands them in either direction.
/// </summary>
public sealed class JwksRotationDriftMonitor : IMetadataDriftMonitor
{
    /// <inheritdoc/>
    public string Family => "jwks-rotation";

    /// <inheritdoc/>
    public IReadOnlyList<string> CoveredAssertionKinds { get; } = new[] { "security" };

    /// <inheritdoc/>
    public bool ObservesSurface(EndpointMetadataObservation observation) => observation.Jwks is not null;

    /// <inheritdoc/>
    public IReadOnlyList<MetadataDriftFinding> Compare(EndpointMetadataObservation baseline, EndpointMetadataObservation current, MetadataDriftContext context)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(current);

        var findings = new List<MetadataDriftFinding>();
        JwksObservation? before = baseline.Jwks;
        JwksObservation? after = current.Jwks;
        // A baseline key set that was never fetched gives nothing to compare against, so no
        // findings are made.
        if (before is null || !before.Fetched)
        {
            return findings;
        }

        // The Subject prefers the current OIDC JWKS URL and falls back to the baseline one, so it
        // is null when neither observation has OIDC. The prior count is taken from the raw key
        // list, duplicates included.
        if (after is null || !after.Fetched)
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_JWKS_UNAVAILABLE",
                Classification = MetadataDriftClassification.Breaking,
                Summary = "The published key set is no longer fetchable, so no token signature can be verified.",
                Subject = current.Oidc?.JwksUri ?? baseline.Oidc?.JwksUri,
                PriorValue = $"{before.Keys.Count} keys",
                CurrentValue = "unavailable",
            });
            return findings;
        }

        // Indexing collapses duplicate key ids to their first occurrence, so every later count and
        // set operation works on distinct ids.
        Dictionary<string, PublishedKeyObservation> beforeById = Index(before.Keys);
        Dictionary<string, PublishedKeyObservation> afterById = Index(after.Keys);

        // Only ids present on both sides are compared here. The thumbprint comparison ignores
        // case, and ids found on one side only are handled by the partition below.
        foreach (KeyValuePair<string, PublishedKeyObservation> pair in beforeById.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            string keyId = pair.Key;
            PublishedKeyObservation prior = pair.Value;
            if (afterById.TryGetValue(keyId, out PublishedKeyObservation? now)
                && !string.Equals(prior.PublicKeyThumbprint, now.PublicKeyThumbprint, StringComparison.OrdinalIgnoreCase))
            {
                findings.Add(new MetadataDriftFinding
                {
                    Family = Family,
                    Signal = "LOFT_DRIFT_SIGNING_KEY_REPLACED_IN_PLACE",
                    Classification = MetadataDriftClassification.Breaking,
                    Summary = $"Key {keyId} kept its id while its public parameters changed; a validator that cached the key by id will fail to verify.",
                    Subject = keyId,
                    PriorValue = prior.PublicKeyThumbprint,
                    CurrentValue = now.PublicKeyThumbprint,
                });
            }
        }

        // The kept array is left unsorted because only its length is ever read.
        string[] kept = beforeById.Keys.Intersect(afterById.Keys, StringComparer.Ordinal).ToArray();
        string[] withdrawn = beforeById.Keys.Except(afterById.Keys, StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        string[] published = afterById.Keys.Except(beforeById.Keys, StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();

        // A full swap means no id survived, at least one was withdrawn and at least one was
        // published. No in-place finding can precede it, since those need a kept id. Example:
        // before {k1, k2} and after {k3} give a single finding, "All 2 published keys were
        // replaced", and return before any per-key findings.
        if (kept.Length == 0 && withdrawn.Length != 0 && published.Length != 0)
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_SIGNING_KEY_SET_REPLACED",
                Classification = MetadataDriftClassification.Breaking,
                Summary = $"All {withdrawn.Length} published keys were replaced at once with no overlap; " +
                          "tokens signed before the swap cannot be verified.",
                Subject = "key set",
                PriorValue = string.Join(", ", withdrawn),
                CurrentValue = string.Join(", ", published),
            });
            return findings;
        }

        // New keys are reported before withdrawn ones, each group in ordinal order.
        foreach (string keyId in published)
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_SIGNING_KEY_ADDED",
                Classification = MetadataDriftClassification.Benign,
                Summary = $"Key {keyId} was published beside the existing keys, which is what a correct rotation looks like at its first step.",
                Subject = keyId,
                PriorValue = "not published",
                CurrentValue = "published",
            });
        }

        // A withdrawal is Breaking only when no key at all remains. Example: before {k1, k2} and
        // after {k2} give kept 1, so the withdrawal is Benign with "1 other keys remain". Before
        // {k1} and after {} skip the swap branch because published is empty, and come here as
        // Breaking with 0 remaining.
        foreach (string keyId in withdrawn)
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_SIGNING_KEY_WITHDRAWN",
                Classification = kept.Length + published.Length == 0 ? MetadataDriftClassification.Breaking : MetadataDriftClassification.Benign,
                Summary = $"Key {keyId} was withdrawn while {kept.Length + published.Length} other keys remain published.",
                Subject = keyId,
                PriorValue = "published",
                CurrentValue = "not published",
            });
        }

        return findings;
    }

    /// <summary>
    /// The first key seen for an id wins, because GroupBy keeps the input order.
    /// </summary>
    private static Dictionary<string, PublishedKeyObservation> Index(IReadOnlyList<PublishedKeyObservation> keys)
    {
        return keys.GroupBy(key => key.KeyId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
    }
}

/// <summary>
/// Compares redirect behavior at the commissioned base URL. A redirect is not
/// inherently a change, but a hop to a different host, or an https-to-http
/// step, is the kind of move a credential should not make, and it is invisible
/// unless the chain is recorded.
/// </summary>
public sealed class RedirectBehaviorDriftMonitor : IMetadataDriftMonitor
{
    /// <inheritdoc/>
    public string Family => "redirect-behavior";

    /// <inheritdoc/>
    public IReadOnlyList<string> CoveredAssertionKinds { get; } = new[] { "security", "protocol", "capability" };

    /// <inheritdoc/>
    public bool ObservesSurface(EndpointMetadataObservation observation) => observation.Redirects is not null;

    /// <inheritdoc/>
    public IReadOnlyList<MetadataDriftFinding> Compare(EndpointMetadataObservation baseline, EndpointMetadataObservation current, MetadataDriftContext context)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(current);

        var findings = new List<MetadataDriftFinding>();
        RedirectBehaviorObservation? before = baseline.Redirects;
        RedirectBehaviorObservation? after = current.Redirects;
        // Unlike the discovery monitors, an absent observation on either side yields nothing, not
        // a "lost" finding.
        if (before is null || after is null)
        {
            return findings;
        }

        // A base URL that does not parse as absolute gives a null host, and the host check below
        // is then skipped for every hop.
        string? expectedHost = HostOf(context.Artifact.Endpoint.BaseUrl);

        // Only the current hops are checked, whatever the baseline held, so an off-host or
        // downgrading hop is reported on every comparison. A single hop can raise both findings.
        foreach (RedirectHop hop in after.Hops)
        {
            string? toHost = HostOf(hop.ToUrl);
            // Host names compare without regard to case. Uri.Host excludes the port, so a redirect
            // that only changes the port is not flagged here.
            if (expectedHost is not null && toHost is not null && !string.Equals(expectedHost, toHost, StringComparison.OrdinalIgnoreCase))
            {
                findings.Add(new MetadataDriftFinding
                {
                    Family = Family,
                    Signal = "LOFT_DRIFT_REDIRECT_OFF_COMMISSIONED_HOST",
                    Classification = MetadataDriftClassification.Breaking,
                    Summary = $"A {hop.StatusCode} redirect sends the commissioned base URL to {toHost}, " +
                              $"which is not the commissioned host {expectedHost}.",
                    Subject = toHost,
                    PriorValue = expectedHost,
                    CurrentValue = hop.ToUrl,
                });
            }

            // A ToUrl that does not parse as absolute counts as not https, so a hop from https to
            // such a value is reported as a downgrade.
            if (IsHttps(hop.FromUrl) && !IsHttps(hop.ToUrl))
            {
                findings.Add(new MetadataDriftFinding
                {
                    Family = Family,
                    Signal = "LOFT_DRIFT_REDIRECT_DOWNGRADES_TRANSPORT",
                    Classification = MetadataDriftClassification.Breaking,
                    Summary = $"A {hop.StatusCode} redirect drops the request from https to http, " +
                              "so the request and any credential it carries would cross the network in the clear.",
                    Subject = hop.ToUrl,
                    PriorValue = hop.FromUrl,
                    CurrentValue = hop.ToUrl,
                });
            }
        }

        // A redirect newly introduced takes precedence over a changed chain. Losing every hop
        // falls to the chain comparison instead, and is reported as Benign.
        if (before.Hops.Count == 0 && after.Hops.Count > 0)
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_REDIRECT_INTRODUCED",
                Classification = MetadataDriftClassification.Benign,
                Summary = $"The commissioned base URL now redirects to {after.FinalUrl}, where it answered directly at baseline.",
                Subject = after.FinalUrl,
                PriorValue = before.FinalUrl,
                CurrentValue = after.FinalUrl,
            });
        }
        else if (!string.Equals(Chain(before), Chain(after), StringComparison.Ordinal))
        {
            findings.Add(new MetadataDriftFinding
            {
                Family = Family,
                Signal = "LOFT_DRIFT_REDIRECT_CHAIN_CHANGED",
                Classification = MetadataDriftClassification.Benign,
                Summary = $"The redirect chain changed shape, coming to rest at {after.FinalUrl}.",
                Subject = after.FinalUrl,
                PriorValue = Chain(before),
                CurrentValue = Chain(after),
            });
        }

        return findings;
    }

    /// <summary>
    /// The chain is the requested URL followed by each hop target, joined with " -&gt; ". Status
    /// codes and FromUrl are left out, so a 301 that becomes a 302 to the same target is no change.
    /// </summary>
    private static string Chain(RedirectBehaviorObservation observation)
    {
        return string.Join(" -> ", new[] { observation.RequestedUrl }.Concat(observation.Hops.Select(hop => hop.ToUrl)));
    }

    /// <summary>
    /// Returns null for any value that is not an absolute URI, which callers treat as "unknown
    /// host".
    /// </summary>
    private static string? HostOf(string url) => Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ? uri.Host : null;

    /// <summary>
    /// Scheme names are compared without regard to case, and a value that fails to parse is never
    /// counted as https.
    /// </summary>
    private static bool IsHttps(string url) => Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
        && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
}
