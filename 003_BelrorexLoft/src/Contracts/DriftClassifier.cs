using System.Globalization;
using Belrorex.Loft.Intelligence;

namespace Belrorex.Loft.Contracts;

/// <summary>
/// Sliding-window counter for deviation signals per (interface, field). Deliberately in-process
/// rather than persisted: a deviation burst loses its value if Loft restarts mid-burst, and the
/// next message will start a fresh window anyway.
/// </summary>
public sealed class DriftWindow
{
    private readonly TimeSpan _window;
    /// <summary>
    /// One timestamp list per (interface, field); lists are pruned but never removed, so the
    /// dictionary grows with every distinct pair seen.
    /// </summary>
    private readonly Dictionary<(string InterfaceId, string FieldPath), List<DateTimeOffset>> _occurrences = new();
    private readonly object _sync = new();

    public DriftWindow(TimeSpan window) => _window = window;

    /// <summary>Record a deviation occurrence and return the count within the window (inclusive).</summary>
    public int RecordAndCount(string interfaceId, string fieldPath, DateTimeOffset now)
    {
        var key = (interfaceId, fieldPath);
        // Entries strictly older than now minus the window are dropped, so one exactly at the
        // cutoff still counts; with a 10 minute window at 12:10, a hit at 12:00 stays.
        var cutoff = now - _window;
        lock (_sync)
        {
            if (!_occurrences.TryGetValue(key, out var times))
            {
                times = new List<DateTimeOffset>();
                _occurrences[key] = times;
            }
            // The new hit is added before pruning, so the returned count is always at least 1.
            times.Add(now);
            // Prune expired entries; no background eviction, so this runs on every query.
            times.RemoveAll(t => t < cutoff);
            return times.Count;
        }
    }

    /// <summary>Count occurrences in the window without recording a new one.</summary>
    public int Count(string interfaceId, string fieldPath, DateTimeOffset now)
    {
        var key = (interfaceId, fieldPath);
        var cutoff = now - _window;
        lock (_sync)
        {
            if (!_occurrences.TryGetValue(key, out var times)) return 0;
            times.RemoveAll(t => t < cutoff);
            return times.Count;
        }
    }
}

public sealed class DriftClassifier : IDriftClassifier
{
    /// <summary>
    /// Shared by rules 2 and 3: both need at least 5 hits for the same field inside the window.
    /// </summary>
    private const int SustainedThreshold = 5; // ≥5 occurrences in window = sustained pattern, not a one-off

    public DriftVerdict Classify(ClassifiedDeviation deviation, InterfaceContract lockedContract, DriftWindow window)
    {
        // Unlocked contracts return before recording, so their deviations never count toward the
        // window.
        if (lockedContract.State != ContractState.Locked)
            return new DriftVerdict(DriftKind.Error, deviation, $"Contract for {lockedContract.InterfaceId} is not locked; treating deviation as error until a locked baseline exists.");

        var now = DateTimeOffset.UtcNow;
        // Recorded before any rule runs, so even Z-segment version candidates count toward the
        // window for later deviations on that field.
        var count = window.RecordAndCount(deviation.InterfaceId, deviation.FieldPath, now);

        // 1. Novel Z-segment → likely new version rather than a break against a committed baseline.
        if (deviation.Type == DeviationType.NewSegment
            && !string.IsNullOrEmpty(deviation.AffectedSegment)
            && deviation.AffectedSegment.StartsWith("Z", StringComparison.OrdinalIgnoreCase)
            && !lockedContract.ZSegments.Contains(deviation.AffectedSegment, StringComparer.OrdinalIgnoreCase))
        {
            return new DriftVerdict(DriftKind.VersionCandidate, deviation, $"Novel Z-segment '{deviation.AffectedSegment}' not present in locked contract — likely new interface version.");
        }

        // 2. Population-rate flip → breaking change, only when sustained across the window so a
        //    one-off missing OBX doesn't get promoted to a break.
        if (lockedContract.Fields.TryGetValue(deviation.FieldPath, out var profile) && profile.ObservedCount > 0)
        {
            var rate = profile.PopulationRate;
            // && binds tighter than ||, so this reads (missing and rate at least 0.95) or (new
            // field and rate at most 0.05), both then gated by the threshold.
            if ((deviation.Type == DeviationType.MissingSegment && rate >= 0.95 || deviation.Type == DeviationType.NewField && rate <= 0.05)
                && count >= SustainedThreshold)
            {
                // Rate is a 0 to 1 fraction; 0.973 rounds to 97 and is shown as "97%" with
                // invariant formatting so the text does not vary by culture.
                var flipPercent = (int)Math.Round(rate * 100);
                var flipText = flipPercent.ToString(CultureInfo.InvariantCulture) + "%";
                return new DriftVerdict(
                    DriftKind.BreakingChange,
                    deviation,
                    $"Field {deviation.FieldPath} flipped population rate from {flipText} across {count} recent messages — contract no longer valid.");
            }
        }

        // 3. Sustained deviation without contradicting the population rate → breaking.
        if (count >= SustainedThreshold)
        {
            return new DriftVerdict(
                DriftKind.BreakingChange,
                deviation,
                $"Deviation on {deviation.FieldPath} observed {count} times in rolling window — sustained pattern.");
        }

        // 4. Isolated deviation — routes as a normal alert, does not blow up the locked contract.
        return new DriftVerdict(
            DriftKind.Alert,
            deviation,
            $"Isolated deviation ({count} occurrence{(count == 1 ? "" : "s")} in window) — routing as normal alert.");
    }
}
