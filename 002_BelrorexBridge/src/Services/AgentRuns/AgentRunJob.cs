/*
 * Holds the live state of one agent run and fans its output out to streaming readers. Every field
 * is guarded by one lock, so the run thread only appends and never waits on a reader. Steps and
 * the terminal frame go into a replay list that new readers receive before live frames. Each
 * reader gets its own unbounded channel. Pause and the terminal methods close those channels.
 * Snapshots and history records capture the state for storage, and two static factories rebuild a
 * job from them as either terminal or paused.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Features.AiAgent;

namespace Belrorex.Bridge.Services.AgentRuns;

/// <summary>
/// One agent run's state, with a bounded replay log for late joiners. Each subscriber gets its
/// own unbounded channel plus a snapshot of everything so far — nothing blocks the run thread.
/// </summary>
/// <remarks>
/// A terminal snapshot is immutable. A paused snapshot is recomputable: continuation appends
/// only to the existing bounded sequence, clears the pause state, and starts a new execution
/// from that sequence and its declared continuation.
/// </remarks>
public sealed class AgentRunJob
{
    /// <summary>
    /// Guards every field below. Members ending in Unsafe read state without taking it and are only
    /// called while it is already held.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds step frames and at most one terminal frame, never delta frames. A reader that joins
    /// late sees completed steps and the outcome, but not the streamed tokens.
    /// </summary>
    private readonly List<AgentStreamFrame> _replay = [];
    /// <summary>
    /// Wire steps; their count and order stay aligned with _coreSteps when every step arrives
    /// through AppendStep. Legacy restores fill only this list, and Resume treats the resulting
    /// count mismatch as unresumable.
    /// </summary>
    private readonly List<AgentStepResponse> _steps = [];
    private readonly List<Belrorex.Core.Application.Services.Intelligence.Agent.AgentStep> _coreSteps =
        [];
    private readonly List<Channel<AgentStreamFrame>> _subscribers = [];
    /// <summary>
    /// The run counts as terminal once either this or _terminalError is set. Terminate lets only
    /// the first outcome set them.
    /// </summary>
    private Belrorex.Core.Application.Services.Intelligence.Agent.AgentRunStatus? _terminalStatus;
    private string? _terminalError;
    private string? _finalAnswer;
    private IReadOnlyList<string>? _plan;
    private bool _terminalMetered;
    /// <summary>
    /// Non-null means paused. Resume and CompleteWithError clear it.
    /// </summary>
    private string? _pausedReason;

    public AgentRunJob(
        string id,
        string product,
        string? prompt = null,
        Belrorex.Core.Application.Services.Intelligence.Agent.AgentRunOptions? options = null)
    {
        Id = id;
        Product = product;
        Prompt = prompt;
        Options = options;
        // Restore factories overwrite this through an object initializer so the persisted start
        // time survives.
        StartedAt = DateTime.UtcNow;
    }

    public string Id { get; }
    public string Product { get; }
    public DateTime StartedAt { get; internal set; }
    public DateTime? CompletedAt { get; private set; }

    internal string? Prompt { get; }
    internal Belrorex.Core.Application.Services.Intelligence.Agent.AgentRunOptions? Options { get; private set; }

    public bool IsTerminal
    {
        get
        {
            lock (_gate)
            {
                return _terminalStatus is not null || _terminalError is not null;
            }
        }
    }

    public bool IsPaused
    {
        get
        {
            lock (_gate)
            {
                return _pausedReason is not null && !IsTerminalUnsafe();
            }
        }
    }

    public IReadOnlyList<Belrorex.Core.Application.Services.Intelligence.Agent.AgentStep> CoreSteps
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy, so callers can enumerate without holding the lock while the run
                // keeps appending.
                return [.. _coreSteps];
            }
        }
    }

    public bool TerminalMetered
    {
        get
        {
            lock (_gate)
            {
                return _terminalMetered;
            }
        }
    }

    public void MarkTerminalMetered()
    {
        lock (_gate)
        {
            _terminalMetered = true;
        }
    }

    /// <summary>Broadcast a model-output delta token to all subscribers.</summary>
    public void PublishDelta(string delta)
    {
        // Deltas reach only current subscribers and are not kept for replay. TryWrite on an
        // unbounded channel fails only once that channel has been completed, and the result is
        // ignored.
        var frame = new AgentStreamFrame { Delta = delta, Done = false };
        lock (_gate)
        {
            foreach (var subscriber in _subscribers)
            {
                subscriber.Writer.TryWrite(frame);
            }
        }
    }

    /// <summary>Append a completed step and broadcast it to all subscribers.</summary>
    public void AppendStep(
        Belrorex.Core.Application.Services.Intelligence.Agent.AgentStep step,
        AgentStepResponse response)
    {
        var frame = new AgentStreamFrame { Step = response, Done = false };
        lock (_gate)
        {
            // The core step, the wire step and the replay frame are added under one lock. A
            // TailAsync call, which copies the replay and subscribes under the same lock,
            // therefore gets this frame exactly once: either in its copy or from its channel.
            _coreSteps.Add(step);
            _steps.Add(response);
            _replay.Add(frame);
            foreach (var subscriber in _subscribers)
            {
                subscriber.Writer.TryWrite(frame);
            }
        }
    }

    /// <summary>Append a bounded HTTP-visible step from a legacy persisted wire snapshot.</summary>
    private void AppendLegacyStep(AgentStepResponse step)
    {
        // Unlike AppendStep, this adds no core step and writes to no subscriber. It is only
        // reached from the restore factories, before the new job is returned.
        var frame = new AgentStreamFrame { Step = step, Done = false };
        lock (_gate)
        {
            _steps.Add(step);
            _replay.Add(frame);
        }
    }

    public void Pause(string reason)
    {
        lock (_gate)
        {
            // Pausing a terminal run does nothing, so a finished outcome is never turned back into
            // a pause.
            if (IsTerminalUnsafe())
            {
                return;
            }
            // Channels are completed without a terminal frame, so open tails simply end. While the
            // reason stays set, TailAsync hands out the replay only.
            _pausedReason = reason;
            // Close every subscriber channel (clean stream end), then drop them.
            foreach (var subscriber in _subscribers)
            {
                subscriber.Writer.TryComplete();
            }

            _subscribers.Clear();
        }
    }

    public Belrorex.Core.Result Resume()
    {
        lock (_gate)
        {
            // The order of checks decides the error code: terminal first, then not paused, then
            // missing execution context.
            if (IsTerminalUnsafe())
            {
                return Belrorex.Core.Result.Failure(Belrorex.Core.Error.Create(
                    "AGENT_RUN_TERMINAL",
                    "A terminal run cannot resume."));
            }

            if (_pausedReason is null)
            {
                return Belrorex.Core.Result.Failure(Belrorex.Core.Error.Create(
                    "AGENT_RUN_NOT_PAUSED",
                    "Only a paused run can resume."));
            }

            // A record rebuilt through FromSnapshot has no prompt or options, and a history record
            // may lack them too. Without both, no execution can be started.
            // Steps restored without their core counterparts cannot seed a continuation either.
            if (Prompt is null || Options is null || _coreSteps.Count != _steps.Count)
            {
                return Belrorex.Core.Result.Failure(Belrorex.Core.Error.Create(
                    "AGENT_RUN_LEGACY_HISTORY",
                    "This legacy run record has no resumable execution context."));
            }

            _pausedReason = null;
            // Resume only clears the pause and rewrites Options; it starts nothing itself. For
            // example, a record restored with three core steps and three wire steps gets
            // PriorSteps set to those three steps.
            Options = Options with { PriorSteps = [.. _coreSteps] };
            return Belrorex.Core.Result.Success();
        }
    }

    public void Complete(
        Belrorex.Core.Application.Services.Intelligence.Agent.AgentRunStatus status,
        string finalAnswer,
        IReadOnlyList<string> plan)
    {
        // Built outside the lock. It is discarded if another terminal outcome already won.
        var terminalFrame = new AgentStreamFrame
        {
            Done = true,
            Status = status.ToString(),
            FinalAnswer = finalAnswer,
            Plan = plan
        };
        Terminate(terminalFrame, () =>
        {
            _terminalStatus = status;
            _finalAnswer = finalAnswer;
            _plan = plan;
        });
    }

    public void CompleteWithError(string error, string? state = null)
    {
        var terminalFrame = new AgentStreamFrame { Done = true, Error = error };
        Terminate(terminalFrame, () =>
        {
            _terminalError = error;
            // Keeps the caller's state label, so StateUnsafe reports a persisted label instead of
            // defaulting to Failed.
            _terminalState = state;
            _pausedReason = null;
        });
    }

    /// <summary>First terminal outcome wins; later ones are ignored.</summary>
    private void Terminate(AgentStreamFrame terminalFrame, Action setOutcome)
    {
        lock (_gate)
        {
            if (IsTerminalUnsafe())
            {
                return;
            }
            setOutcome();
            // Stamped at the moment of termination; the restore factories then replace it with the
            // persisted value when one exists.
            CompletedAt = DateTime.UtcNow;
            _replay.Add(terminalFrame);
            foreach (var subscriber in _subscribers)
            {
                subscriber.Writer.TryWrite(terminalFrame);
                // Writing before completing lets each reader drain the terminal frame before its
                // stream ends.
                subscriber.Writer.TryComplete();
            }

            _subscribers.Clear();
        }
    }

    /// <summary>
    /// Snapshot-then-tail: the bounded replay log first, then live frames. A late joiner on a
    /// terminal run gets the snapshot and a closed stream.
    /// </summary>
    public async IAsyncEnumerable<AgentStreamFrame> TailAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        Channel<AgentStreamFrame>? subscriber = null;
        AgentStreamFrame[] replay;
        lock (_gate)
        {
            replay = [.. _replay];
            // A channel is created only for an active run. A terminal or paused run yields its
            // replay and then stops, because nothing would ever write to a new channel.
            if (!IsTerminalUnsafe() && _pausedReason is null)
            {
                subscriber = Channel.CreateUnbounded<AgentStreamFrame>();
                _subscribers.Add(subscriber);
            }
        }

        try
        {
            foreach (var frame in replay)
            {
                // Cancellation is checked between replay frames. ReadAllAsync observes the token
                // on its own for live frames.
                cancellationToken.ThrowIfCancellationRequested();
                yield return frame;
            }

            if (subscriber is null)
            {
                yield break;
            }

            await foreach (var frame in subscriber.Reader.ReadAllAsync(cancellationToken))
            {
                yield return frame;
            }
        }
        finally
        {
            // Runs on cancellation, early disposal or channel completion. Removing an entry that
            // Pause or Terminate already cleared is harmless.
            if (subscriber is not null)
            {
                lock (_gate)
                {
                    _subscribers.Remove(subscriber);
                }
            }
        }
    }

    public AgentRunSnapshotResponse Snapshot()
    {
        lock (_gate)
        {
            return SnapshotUnsafe();
        }
    }

    public AgentRunSummary Summary()
    {
        lock (_gate)
        {
            return new AgentRunSummary(
                Id,
                Product,
                StateUnsafe(),
                StartedAt,
                CompletedAt,
                _steps.Count,
                _terminalMetered,
                _pausedReason);
        }
    }

    /// <summary>
    /// Options are stored with PriorSteps stripped and core steps kept separately. Resume on a
    /// restored job rebuilds PriorSteps from those core steps.
    /// </summary>
    internal AgentRunHistoryRecord HistoryRecord()
    {
        lock (_gate)
        {
            return new AgentRunHistoryRecord
            {
                Snapshot = SnapshotUnsafe(),
                Prompt = Prompt,
                Options = Options is null
                    // A continuation governs only the run execution it resumes.
                    ? null
                    : Options with { PriorSteps = null },
                CoreSteps = [.. _coreSteps]
            };
        }
    }

    /// <summary>
    /// Steps is copied so the returned response does not share the live list.
    /// </summary>
    private AgentRunSnapshotResponse SnapshotUnsafe() => new()
    {
        RunId = Id,
        Product = Product,
        State = StateUnsafe(),
        StartedAt = StartedAt,
        CompletedAt = CompletedAt,
        Steps = _steps.ToList(),
        FinalAnswer = _finalAnswer,
        Error = _terminalError,
        Plan = _plan,
        TerminalMetered = _terminalMetered,
        PauseReason = _pausedReason
    };

    /// <summary>Rebuild a terminal run from a persisted snapshot (recovery after Bridge restart).</summary>
    public static AgentRunJob FromSnapshot(AgentRunSnapshotResponse snapshot)
    {
        // Built without prompt or options, so a job restored here can never pass Resume's context
        // check.
        var job = new AgentRunJob(snapshot.RunId, snapshot.Product) { StartedAt = snapshot.StartedAt };
        foreach (var step in snapshot.Steps)
        {
            job.AppendLegacyStep(step);
        }

        // A run that was still running when saved is marked failed here, not paused as in
        // FromHistoryRecord. Its state then reads Failed, because no state label is passed.
        if (snapshot.State == "Running")
        {
            // Genuine incompleteness: the Bridge died mid-run. Say so rather than faking a finish.
            job.CompleteWithError("The Bridge restarted before this run completed. Start the run again.");
        }
        else if (snapshot.Error is not null)
        {
            job.CompleteWithError(snapshot.Error);
        }
        else if (Enum.TryParse<Belrorex.Core.Application.Services.Intelligence.Agent.AgentRunStatus>(
                     snapshot.State, out var status))
        {
            job.Complete(status, snapshot.FinalAnswer ?? string.Empty, snapshot.Plan);
        }
        else
        {
            // A corrupt persisted state must never become a fabricated terminal outcome.
            job.CompleteWithError("The persisted run record is unreadable.");
        }

        // Restored after the terminal call, because MarkTerminalMetered only sets a flag that
        // snapshots then report.
        if (snapshot.TerminalMetered)
        {
            job.MarkTerminalMetered();
        }

        if (snapshot.CompletedAt is not null)
        {
            // Overrides the restore-time stamp set by Terminate. If the snapshot has none, the
            // restore time stays.
            job.CompletedAt = snapshot.CompletedAt;
        }

        return job;
    }

    internal static AgentRunJob FromHistoryRecord(AgentRunHistoryRecord record)
    {
        var snapshot = record.Snapshot;
        var job = new AgentRunJob(
            snapshot.RunId,
            snapshot.Product,
            record.Prompt,
            record.Options)
        { StartedAt = snapshot.StartedAt };
        // Core steps are used only when their count matches the wire steps exactly. For example,
        // three wire steps with zero core steps fall to the legacy branch, and Resume later fails.
        if (record.CoreSteps.Count == snapshot.Steps.Count)
        {
            for (var index = 0; index < record.CoreSteps.Count; index++)
            {
                // No reader exists yet, so AppendStep only fills the lists here.
                job.AppendStep(record.CoreSteps[index], snapshot.Steps[index]);
            }
        }
        else
        {
            // Legacy records preserve their existing HTTP bytes, but continuation is unavailable.
            foreach (var step in snapshot.Steps)
            {
                job.AppendLegacyStep(step);
            }
        }
        switch (snapshot.State)
        {
            // Both live and paused records come back paused, keeping the stored reason or a
            // default. Only records that also carry their prompt, options and matching core steps
            // can then be resumed.
            case "Running" or "Paused":
                job.Pause(snapshot.PauseReason ?? "The Bridge restarted at the last committed step boundary.");
                break;
            default:
                if (snapshot.Error is not null)
                {
                    // Passing the stored state keeps the label on round trips. For example, State
                    // "Cancelled" with an error still reports "Cancelled".
                    job.CompleteWithError(snapshot.Error, snapshot.State);
                }
                else if (Enum.TryParse<Belrorex.Core.Application.Services.Intelligence.Agent.AgentRunStatus>(
                             snapshot.State, out var status))
                {
                    job.Complete(status, snapshot.FinalAnswer ?? string.Empty, snapshot.Plan);
                }
                else
                {
                    // An unparseable state without an error becomes a failure rather than an
                    // invented status.
                    job.CompleteWithError("The persisted run record is unreadable.");
                }
                break;
        }
        if (snapshot.TerminalMetered)
        {
            job.MarkTerminalMetered();
        }
        if (snapshot.CompletedAt is not null)
        {
            job.CompletedAt = snapshot.CompletedAt;
        }

        return job;
    }

    private bool IsTerminalUnsafe() => _terminalStatus is not null || _terminalError is not null;

    private string? _terminalState;

    /// <summary>
    /// The error check comes first, so a record holding both an error and a status reports the
    /// error's label. Without an outcome, the pause reason alone picks between "Paused" and
    /// "Running".
    /// </summary>
    private string StateUnsafe()
    {
        if (_terminalError is not null)
        {
            return _terminalState ?? Belrorex.Core.Application.Services.Intelligence.Agent
                .AgentRunStatus.Failed.ToString();
        }
        if (_terminalStatus is not null)
        {
            return _terminalStatus.Value.ToString();
        }
        return _pausedReason is null ? "Running" : "Paused";
    }
}
