namespace Belrorex.Loft.EngineFloor;

/// <summary>
/// Turns the engine-floor signals we collected about a silent interface into one
/// defended reason for the silence that the support UI can display.
/// </summary>
/// <remarks>
/// But only when the signals actually warrant it. The falsifiability rule applies
/// here as it applies to everything else we claim: it is a claim, not a fact, until
/// a signal says so. When the floor explains nothing, that is what we say, with the
/// signals that went unobserved named — because reporting "nothing is wrong" on the
/// strength of readings we failed to take is how a silence gets described as harmless
/// when in fact nobody checked.
/// </remarks>
public sealed class AbsenceCauseResolver : IAbsenceCauseResolver
{
    /// <summary>
    /// Causes in the order they are reported when two are present at once — the most
    /// fundamental failure first.
    /// </summary>
    /// <remarks>
    /// An engine that has been OOM-killed reports zero queue movement and a recent
    /// restart; the restart is a symptom, the kill is the cause, and the report leads
    /// with the cause. Publishing the symptoms first sends the reader to fix the wrong
    /// thing.
    /// </remarks>
    private static readonly IReadOnlyList<AbsenceCause> Precedence =
    [
        AbsenceCause.HostUnreachable,
        AbsenceCause.OutOfMemoryKilled,
        AbsenceCause.SpoolPathFull,
        AbsenceCause.EngineStopped,
        AbsenceCause.HeapExhausted,
        AbsenceCause.GarbageCollectionThrashing,
        AbsenceCause.EngineRestarted,
        AbsenceCause.ChannelNotRunning,
        AbsenceCause.QueueStalled,
        AbsenceCause.PartnerSilent,
    ];

    /// <summary>
    /// Built once from Precedence. ToDictionary throws on a repeated cause, so each cause may
    /// appear in Precedence only once.
    /// </summary>
    private static readonly IReadOnlyDictionary<AbsenceCause, int> Rank =
        Precedence.Select((cause, index) => (cause, index)).ToDictionary(x => x.cause, x => x.index);

    private readonly EngineFloorThresholds _thresholds;

    /// <summary>
    /// Builds a resolver.
    /// </summary>
    /// <param name="thresholds">
    /// The thresholds below which a reading counts as a fault. One policy object rather
    /// than ad-hoc constants here, so the limits that decide what counts as a fault are
    /// reviewable in one place.
    /// </param>
    public AbsenceCauseResolver(EngineFloorThresholds? thresholds = null)
    {
        // A null argument falls back to the shared default policy.
        _thresholds = thresholds ?? EngineFloorThresholds.Default;
    }

    /// <inheritdoc />
    public AbsenceResolution Resolve(AbsenceFinding finding, EngineFloorSnapshot snapshot, DateTimeOffset asOf)
    {
        ArgumentNullException.ThrowIfNull(finding);
        ArgumentNullException.ThrowIfNull(snapshot);

        // Missing signals are taken before the freshness check so that even a stale result reports
        // what went unobserved.
        var missing = snapshot.MissingSignals();

        // We are deciding whether a *silence* is explained, so a stale snapshot answers the
        // wrong question: the silence is observed now, and the floor reading is of an
        // earlier moment. Interpreting old heap numbers as evidence about right now would
        // launder a collector outage into a confident claim about a healthy engine.
        var age = asOf - snapshot.ObservedAt;
        // The test is strictly greater than, so a snapshot exactly at the freshness limit is still
        // used. A snapshot dated after asOf gives a negative age and passes.
        if (age > _thresholds.MaximumSnapshotAge)
        {
            return Undetermined(
                $"The floor readings for this interface are {Describe(age)} old, past the {Describe(_thresholds.MaximumSnapshotAge)} " +
                "freshness limit, so they describe the engine as it was rather than as it is. Check whether the collector is " +
                "still running before reading anything else into the silence.",
                missing);
        }

        var found = new List<Candidate>();
        Gather(finding, snapshot, found);

        if (found.Count == 0)
        {
            return ResolveWithNoFault(finding, snapshot, missing);
        }

        // Highest precedence first, and only the head of the list becomes the report's
        // lead causes. Everything else is true as well and still reads while the
        // operator is acting, because fixing one of two causes is not a fix.
        var ordered = found.OrderBy(c => Rank.TryGetValue(c.Cause, out var r) ? r : int.MaxValue).ToList();
        // found is non-empty here, so ordered[0] always exists.
        var lead = ordered[0];
        var rest = ordered.Skip(1).Select(c => c.Cause).ToList();

        // Any missing signal lowers a found fault to Probable, even one unrelated to the lead
        // cause; Confirmed needs every signal present.
        var confidence = missing.Count > 0 ? ResolutionConfidence.Probable : ResolutionConfidence.Confirmed;

        return new AbsenceResolution(
            Cause: lead.Cause,
            Reason: rest.Count == 0 ? lead.Reason : lead.Reason + " " + DescribeContributing(ordered.Skip(1).ToList()),
            Confidence: confidence,
            CitedSignals: lead.CitedSignals,
            ContributingFactors: rest,
            UnobservedSignals: missing);
    }

    /// <summary>
    /// Collects every floor fault that is actually present, in no particular order —
    /// precedence is applied by the caller once we know what we have.
    /// </summary>
    private void Gather(AbsenceFinding finding, EngineFloorSnapshot snapshot, List<Candidate> into)
    {
        // The host first, because every reading below is read off it. If the host is down
        // that the other rows cannot be taken is not evidence that they are fine.
        if (snapshot.Reachability.Reachable.HasValue && !snapshot.Reachability.Reachable.Value)
        {
            var last = snapshot.Reachability.LastReachableAt.HasValue
                ? $" It last answered at {snapshot.Reachability.LastReachableAt.Value:u}."
                : string.Empty;
            into.Add(new Candidate(
                AbsenceCause.HostUnreachable,
                "The host running this interface's engine is not answering, so the silence is a host outage rather than an " +
                "interface fault." + last + " This is the platform team's, not the interface team's: every other floor " +
                "reading below describes the host as it was when it last responded.",
                ["host_reachability"]));
        }

        // Zero kills, and an unobserved count, both add nothing here; only a positive count is a
        // fault.
        if (snapshot.Memory.OomKillsInWindow.HasValue && snapshot.Memory.OomKillsInWindow.Value > 0)
        {
            var kills = snapshot.Memory.OomKillsInWindow.Value;
            var when = snapshot.Memory.LastOomKillAt.HasValue
                ? $" The most recent was at {snapshot.Memory.LastOomKillAt.Value:u}."
                : string.Empty;
            into.Add(new Candidate(
                AbsenceCause.OutOfMemoryKilled,
                $"The host killed {kills} process(es) for memory during the observation window, so the " +
                $"engine was terminated rather than failing on its own.{when} Restarting it without " +
                "either giving the host more memory or lowering the engine's heap ceiling reproduces the outage.",
                ["host_memory_pressure"]));
        }

        foreach (var path in snapshot.Paths)
        {
            // The test is strictly below the floor: with a 5% floor, a path at exactly 5% free
            // does not count. Each full path adds its own candidate.
            if (path.FreeFraction.HasValue && path.FreeFraction.Value < _thresholds.PathFullFreeFraction)
            {
                var free = path.FreeFraction.Value;
                into.Add(new Candidate(
                    AbsenceCause.SpoolPathFull,
                    $"The declared {path.Role.ToString().ToLowerInvariant()} path '{path.PathLabel}' is {free:P1} free, below the " +
                    $"{_thresholds.PathFullFreeFraction:P0} floor. An engine with nowhere to spool stops " +
                    "accepting work while still looking alive, so free space on that path is the fix, not an engine restart.",
                    ["engine_path_capacity"]));
            }
        }

        var running = snapshot.Process.Running;
        if (running is { HasValue: true, Value: false })
        {
            into.Add(new Candidate(
                AbsenceCause.EngineStopped,
                "The integration engine's process is not running, so nothing is listening for this interface at all. " +
                "Every downstream reading - channel state, queue depth - describes the engine as it was before it stopped.",
                ["engine_process_liveness"]));
            // A stopped engine ends the gathering: heap, GC, restart, channel and queue readings
            // describe the process before it stopped, and reporting them would bury the lead cause
            // under stale symptoms.
            return;
        }

        // A null Running lands here: the process could not be seen, so heap, GC, uptime, channel
        // and queue checks are skipped and only host, memory and path faults can be reported.
        if (!running.ValueOr(false))
        {
            // Nothing further can be said about a process we could not see, and saying so
            // would be inventing precision. The missing signals carry the caveat.
            return;
        }

        // Reached only with a running engine. The comparison is at-or-past, so a heap exactly on
        // the threshold counts as exhausted.
        if (snapshot.Runtime.HeapUsedFraction is { HasValue: true, Value: { } heap } && heap >= _thresholds.HeapExhaustedFraction)
        {
            into.Add(new Candidate(
                AbsenceCause.HeapExhausted,
                $"The engine is running but its heap is {heap:P1} full, at or past the {_thresholds.HeapExhaustedFraction:P0} " +
                "exhaustion line. This is the failure an " +
                "uptime check calls healthy: the process is alive and has no room to do work. Raise the heap ceiling or " +
                "find what is holding memory - restarting only resets the clock.",
                ["engine_heap_utilization"]));
        }

        if (snapshot.Runtime.GcPauseFraction is { HasValue: true, Value: { } pause } &&
            pause >= _thresholds.GcThrashingPauseFraction)
        {
            into.Add(new Candidate(
                AbsenceCause.GarbageCollectionThrashing,
                $"The engine spent {pause:P1} of the last {Describe(snapshot.Runtime.Window)} paused " +
                $"for garbage collection, past the {_thresholds.GcThrashingPauseFraction:P0} threshold. It is collecting " +
                "rather than delivering, which a heap number under its ceiling will not show.",
                ["engine_gc_pause"]));
        }

        // Both bounds must hold. With a 10 minute recent-restart limit and 45 minutes of silence,
        // 5 minutes of uptime qualifies; 20 minutes does not, and neither does 5 minutes of uptime
        // against 3 minutes of silence, because then the restart came before the silence began.
        if (snapshot.Process.Uptime is { HasValue: true, Value: { } uptime } && uptime <= _thresholds.RecentRestartUptime &&
            uptime < finding.Silence)
        {
            // ValueOr(0) turns an unobserved restart count into no sentence; Value is read only
            // after that test proves a count above zero.
            var restarts = snapshot.Process.RestartsInWindow.ValueOr(0) > 0
                ? $" {snapshot.Process.RestartsInWindow.Value} restart(s) were observed over the window."
                : string.Empty;
            into.Add(new Candidate(
                AbsenceCause.EngineRestarted,
                $"The engine has only been up {Describe(uptime)}, less than the {Describe(finding.Silence)} this interface " +
                $"has been quiet, so it restarted during the silence.{restarts} Check why it went down and whether every channel came " +
                "back with it.",
                ["engine_process_liveness"]));
        }

        // Unknown and any running state fall through. An unknown state is treated as a gap by
        // ResolveWithNoFault, not as a fault.
        if (snapshot.Channel.State is ChannelRunState.Stopped or ChannelRunState.Paused or ChannelRunState.Disabled)
        {
            var state = snapshot.Channel.State.ToString().ToLowerInvariant();
            into.Add(new Candidate(
                AbsenceCause.ChannelNotRunning,
                $"The engine is healthy but this interface's channel is {state}, so messages have nowhere to arrive. " +
                "Somebody changed it - the actionable question is who and when, not what is wrong with the host.",
                ["engine_channel_state"]));
        }

        var movement = QueueMovementClassifier.Classify(snapshot.Channel, _thresholds);
        if (movement.ExplainsAnAbsence)
        {
            into.Add(new Candidate(
                AbsenceCause.QueueStalled,
                "The engine and the channel are both up, and the queue is stuck: " + movement.Reason +
                " Work is arriving and not moving, so the destination or its connector is where to look.",
                ["engine_queue_depth", "engine_oldest_message_age"]));
        }
    }

    /// <summary>
    /// Decides between "partner silent" and "we cannot tell", for the case where the
    /// floor explains nothing but the floor was also not fully observed.
    /// </summary>
    private AbsenceResolution ResolveWithNoFault(
        AbsenceFinding finding,
        EngineFloorSnapshot snapshot,
        IReadOnlyList<string> missing)
    {
        // Only these four readings gate the partner-silent verdict. Memory, paths and runtime may
        // also be missing; they only lower confidence to Probable through missing, without making
        // the result Undetermined.
        var everythingChecked =
            snapshot.Reachability.Reachable.HasValue &&
            snapshot.Process.Running.HasValue &&
            snapshot.Channel.State != ChannelRunState.Unknown &&
            snapshot.Channel.Depth.HasValue;

        // The gap list names only the four gating signals, while UnobservedSignals carries the
        // snapshot's full missing list, so the two can differ.
        if (!everythingChecked)
        {
            var gap = new List<string>();
            if (!snapshot.Reachability.Reachable.HasValue)
            {
                gap.Add("host_reachability");
            }

            if (!snapshot.Process.Running.HasValue)
            {
                gap.Add("engine_process_liveness");
            }

            if (snapshot.Channel.State == ChannelRunState.Unknown)
            {
                gap.Add("engine_channel_state");
            }

            if (!snapshot.Channel.Depth.HasValue)
            {
                gap.Add("engine_queue_depth");
            }

            return Undetermined(
                "No floor fault was found, but " + string.Join(", ", gap) + " went unobserved, so the silence is unexplained rather " +
                "than harmless. Loft will not report that nothing is wrong on this side without having " +
                "checked liveness, the channel, and the queue.",
                missing);
        }

        // This classification is the same call Gather made. Reaching here means it did not explain
        // the absence, so what remains is Empty, Draining, moving or Unknown.
        var movement = QueueMovementClassifier.Classify(snapshot.Channel, _thresholds);

        // An empty queue is sufficient on its own. A backlog that is draining is moving,
        // which means somebody is processing it - so nothing here is stalled - but a
        // backlog whose movement could not be classified is exactly the silence we
        // cannot afford to dismiss.
        if (movement.Movement == QueueMovement.Unknown)
        {
            return Undetermined(
                "No floor fault was found, but the queue could not be classified: " + movement.Reason +
                " A backlog whose movement is unknown cannot be ruled out as the cause.",
                missing);
        }

        // The fallback arm covers every other non-Unknown movement, since Unknown already returned
        // above.
        var movementPhrase = movement.Movement switch
        {
            QueueMovement.Empty => "nothing is waiting on its queue",
            QueueMovement.Draining => "its queue is draining",
            _ => "its queue is moving",
        };

        return new AbsenceResolution(
            Cause: AbsenceCause.PartnerSilent,
            Reason: "The host is reachable, the engine is running, the channel is started, and " + movementPhrase + " - so " +
                    $"nothing on this side explains {Describe(finding.Silence)} of silence on " +
                    $"'{finding.InterfaceId}'. The far side has stopped sending. Contact the partner rather " +
                    "than restarting anything here.",
            Confidence: missing.Count == 0 ? ResolutionConfidence.Confirmed : ResolutionConfidence.Probable,
            CitedSignals: ["host_reachability", "engine_process_liveness", "engine_channel_state", "engine_queue_depth"],
            ContributingFactors: [],
            UnobservedSignals: missing);
    }

    /// <summary>
    /// Undetermined never cites signals or contributing factors, so the UI cannot mistake it for a
    /// partial diagnosis.
    /// </summary>
    private static AbsenceResolution Undetermined(string reason, IReadOnlyList<string> missing) =>
        new(
            Cause: AbsenceCause.Undetermined,
            Reason: reason,
            Confidence: ResolutionConfidence.Insufficient,
            CitedSignals: [],
            ContributingFactors: [],
            UnobservedSignals: missing);

    private static string DescribeContributing(IReadOnlyList<Candidate> rest)
    {
        var names = rest.Select(c => Humanize(c.Cause)).ToList();
        // Joins names with commas and a final "and": three names give "a, b and c". Callers only
        // pass a list with at least one entry.
        var list = names.Count == 1
            ? names[0]
            : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];
        return "Also true at the same time: " + list + " - fixing only the cause above will not clear the interface.";
    }

    private static string Humanize(AbsenceCause cause) => cause switch
    {
        AbsenceCause.HostUnreachable => "the host is unreachable",
        AbsenceCause.OutOfMemoryKilled => "the host killed a process for memory",
        AbsenceCause.SpoolPathFull => "a declared path is full",
        AbsenceCause.EngineStopped => "the engine process is stopped",
        AbsenceCause.HeapExhausted => "the heap is exhausted",
        AbsenceCause.GarbageCollectionThrashing => "the runtime is thrashing on collection",
        AbsenceCause.EngineRestarted => "the engine restarted during the silence",
        AbsenceCause.ChannelNotRunning => "the channel is not running",
        AbsenceCause.QueueStalled => "the queue is stalled",
        AbsenceCause.PartnerSilent => "the partner is silent",
        _ => "the cause is undetermined",
    };

    /// <summary>Renders a span the way the rest of the interface does: at the scale that reads best.</summary>
    private static string Describe(TimeSpan span) =>
        span.TotalSeconds < 90
            ? $"{(int)span.TotalSeconds} seconds"
            : span.TotalMinutes < 90
                ? $"{(int)span.TotalMinutes} minutes"
                : span.TotalHours < 48
                    ? $"{(int)span.TotalHours} hours"
                    : $"{(int)span.TotalDays} days";

    /// <summary>
    /// CitedSignals holds the signal keys behind this one cause, so a lead cause cites only its own
    /// evidence.
    /// </summary>
    private sealed record Candidate(AbsenceCause Cause, string Reason, IReadOnlyList<string> CitedSignals);
}
