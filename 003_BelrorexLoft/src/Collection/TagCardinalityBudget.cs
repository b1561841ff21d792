using System.Collections.Concurrent;

namespace Belrorex.Loft.Collection;

/// <summary>
/// The cardinality ceilings as a running check. <see cref="CanonicalTagKeys"/>
/// holds the ceilings as data; this is the check itself.
///
/// Distinct values are counted per canonical key. Once a key has reached its
/// ceiling, each new value is refused.
///
/// Refusals are counted, never silent.
/// </summary>
public sealed class TagCardinalityBudget
{
    /// <summary>
    /// Each value set is a plain HashSet, so every read or write of it happens under _gate; the
    /// concurrent dictionary alone does not protect the sets.
    /// </summary>
    private readonly ConcurrentDictionary<string, System.Collections.Generic.HashSet<string>> _seen = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, long> _refused = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public TagCardinalityBudget()
        : this(CanonicalTagKeys.All.ToDictionary(k => k.Key, k => k.Ceiling, StringComparer.Ordinal))
    {
    }

    /// <summary>
    /// A budget over an explicit ceiling table. Keys outside
    /// <see cref="CanonicalTagKeys"/> and ceilings that are not positive are
    /// ignored; canonical keys not in the table keep their default ceiling.
    /// </summary>
    public TagCardinalityBudget(IReadOnlyDictionary<string, int> ceilings)
    {
        ArgumentNullException.ThrowIfNull(ceilings);
        var merged = CanonicalTagKeys.All.ToDictionary(k => k.Key, k => k.Ceiling, StringComparer.Ordinal);
        foreach (var (key, ceiling) in ceilings)
        {
            if (CanonicalTagKeys.IsCanonical(key) && ceiling > 0)
                merged[CanonicalTagKeys.Find(key).Key] = ceiling;
        }
        // Keys are stored in their canonical spelling from Find, so a table entry written in
        // another form still overrides the matching default.
        _ceilings = merged;
    }

    private readonly IReadOnlyDictionary<string, int> _ceilings;

    /// <summary>The ceiling for a canonical key, or <c>0</c> when not canonical.</summary>
    public int CeilingFor(string key) => _ceilings.GetValueOrDefault(key, 0);

    /// <summary>
    /// Admit one value of a canonical key. Returns false when the key is not
    /// canonical, or when admitting the value would exceed the ceiling — the
    /// refusal is counted.
    /// </summary>
    public bool TryAdmit(string key, string value)
    {
        if (!CanonicalTagKeys.IsCanonical(key))
            return false;
        key = CanonicalTagKeys.Find(key).Key;
        var ceiling = CeilingFor(key);

        lock (_gate)
        {
            var seen = _seen.GetOrAdd(key, _ => new HashSet<string>(StringComparer.Ordinal));
            if (seen.Contains(value))
                return true;
            // An already-seen value is admitted before this test, so a key at its ceiling keeps
            // accepting known values and refuses only new ones.
            if (seen.Count >= ceiling)
            {
                // With a ceiling of 3 and values a, b, c already seen, admitting d is refused and
                // counted here, while another a still returns true.
                _refused.AddOrUpdate(key, 1, (_, current) => current + 1);
                return false;
            }
            seen.Add(value);
            return true;
        }
    }

    /// <summary>Per-key observed series and counted refusals, for the gauges.</summary>
    public IReadOnlyList<TagCardinalityState> States()
    {
        lock (_gate)
        {
            return CanonicalTagKeys.All.Select(k => new TagCardinalityState(
                k.Key,
                _seen.TryGetValue(k.Key, out var seen) ? seen.Count : 0,
                CeilingFor(k.Key),
                _refused.GetValueOrDefault(k.Key, 0L))).ToList();
        }
    }

    /// <summary>
    /// The full-scale figure: live identities × ObservationOrigin values.
    /// </summary>
    public long LiveIdentityCeiling()
        => ((long)CeilingFor("interface") + CeilingFor("host")) * CeilingFor("env")
           * Enum.GetValues<ObservationOrigin>().Length;

    /// <summary>
    /// Each retained identity may exist once per service version, so the live figure is multiplied
    /// by that key's ceiling.
    /// </summary>
    public long RetainedIdentityCeiling() => LiveIdentityCeiling() * CeilingFor("service_version");

    /// <summary>Actually-observed identity count.</summary>
    public long ObservedIdentityEstimate()
    {
        // A key with no observed values counts as 1, not 0, so one empty key cannot zero the whole
        // product.
        long Distinct(string key) => Math.Max(1,
            _seen.TryGetValue(key, out var seen) ? seen.Count : 0);

        lock (_gate)
        {
            // The shape matches LiveIdentityCeiling, with the observed "signal" count taking the
            // place of the origin count.
            return (Distinct("interface") + Distinct("host")) * Distinct("env")
                   * Distinct("signal");
        }
    }
}
