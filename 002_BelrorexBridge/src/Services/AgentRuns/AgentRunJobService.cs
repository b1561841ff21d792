using System.Collections.Concurrent;
using System.Text.Json;
using Belrorex.Bridge.Services.UsageMetering;
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Agent;
using Belrorex.Bridge.Features.AiAgent;

namespace Belrorex.Bridge.Services.AgentRuns;

/// <summary>
/// Runs agent turns in the background, one <see cref="AgentRunJob"/> each. A run can be stopped (it pauses at
/// its last committed step) and resumed from there; the run history is kept in the history file so paused
/// and finished runs survive a restart.
/// </summary>
public sealed class AgentRunJobService
{
    /// <summary>Finished runs kept for inspection.</summary>
    public const int RetentionLimit = 20;

    /// <summary>Runs that may execute at the same time.</summary>
    public const int MaxConcurrentRuns = 4;

    internal const string StoppedByUser = "stopped-by-user";

    private static readonly JsonSerializerOptions HistoryJson = new() { WriteIndented = false };

    private readonly IServiceScopeFactory _scopes;
    private readonly AgentRunHistoryOptions _history;
    private readonly ILogger<AgentRunJobService> _logger;
    private readonly ConcurrentDictionary<string, AgentRunJob> _runs = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _active = new(StringComparer.Ordinal);
    private readonly object _saveGate = new();

    public AgentRunJobService(IServiceScopeFactory scopes, AgentRunHistoryOptions history, ILogger<AgentRunJobService> logger)
    {
        _scopes = scopes;
        _history = history;
        _logger = logger;
        Load();
    }

    /// <summary>Starts a run and returns its id; fails when <see cref="MaxConcurrentRuns"/> are already running.</summary>
    public Task<Result<string>> StartAsync(
        AgentProduct product, string prompt, AgentRunOptions options, CancellationToken cancellationToken = default)
    {
        if (_active.Count >= MaxConcurrentRuns)
            return Task.FromResult(Result<string>.Failure(ConcurrencyLimit()));

        var job = new AgentRunJob(Guid.NewGuid().ToString("n"), product.ToString(), prompt, options);
        _runs[job.Id] = job;
        Launch(job, product, prompt, options);
        Save();
        return Task.FromResult(Result<string>.Success(job.Id));
    }

    /// <summary>The run, or null when it is unknown or aged out.</summary>
    public AgentRunJob? TryGet(string id) => _runs.TryGetValue(id, out var job) ? job : null;

    /// <summary>Every retained run, newest first.</summary>
    public IReadOnlyList<AgentRunSummary> ListSummaries() =>
        _runs.Values.Select(job => job.Summary()).OrderByDescending(summary => summary.StartedAt).ToList();

    /// <summary>Stops a running run: it pauses at its last committed step and can be resumed.</summary>
    public Result<AgentRunSummary> RequestCancellation(string id)
    {
        var job = TryGet(id);
        if (job is null)
            return Result<AgentRunSummary>.Failure(Error.Create("AGENT_RUN_NOT_FOUND", $"No agent run '{id}'."));
        if (job.IsTerminal)
            return Result<AgentRunSummary>.Failure(Error.Create("AGENT_RUN_TERMINAL", "The run has already finished."));

        Stop(job);
        return Result<AgentRunSummary>.Success(job.Summary());
    }

    /// <summary>Stops every running run; returns how many were asked to stop.</summary>
    public int StopAll()
    {
        var stopped = 0;
        foreach (var id in _active.Keys.ToList())
        {
            if (_runs.TryGetValue(id, out var job) && !job.IsTerminal)
            {
                Stop(job);
                stopped++;
            }
        }
        return stopped;
    }

    /// <summary>Continues a paused run from its committed steps.</summary>
    public Task<Result<AgentRunSnapshotResponse>> ResumeAsync(string id, CancellationToken cancellationToken = default)
    {
        var job = TryGet(id);
        if (job is null)
            return Task.FromResult(Result<AgentRunSnapshotResponse>.Failure(Error.Create("AGENT_RUN_NOT_FOUND", $"No agent run '{id}'.")));
        if (!job.IsPaused)
            return Task.FromResult(Result<AgentRunSnapshotResponse>.Failure(Error.Create("AGENT_RUN_NOT_PAUSED", "Only a paused run can resume.")));
        if (_active.Count >= MaxConcurrentRuns)
            return Task.FromResult(Result<AgentRunSnapshotResponse>.Failure(ConcurrencyLimit()));
        if (!Enum.TryParse<AgentProduct>(job.Product, ignoreCase: true, out var product))
            return Task.FromResult(Result<AgentRunSnapshotResponse>.Failure(Error.Create("AGENT_ERROR", $"Unknown product '{job.Product}'.")));

        var resumed = job.Resume();
        if (resumed.IsFailure)
            return Task.FromResult(Result<AgentRunSnapshotResponse>.Failure(resumed.Error));

        Launch(job, product, job.Prompt!, job.Options!);
        Save();
        return Task.FromResult(Result<AgentRunSnapshotResponse>.Success(job.Snapshot()));
    }

    private void Stop(AgentRunJob job)
    {
        job.Pause(StoppedByUser);
        if (_active.TryGetValue(job.Id, out var cancellation))
            cancellation.Cancel();
        Save();
    }

    private void Launch(AgentRunJob job, AgentProduct product, string prompt, AgentRunOptions options)
    {
        var cancellation = new CancellationTokenSource();
        _active[job.Id] = cancellation;
        _ = Task.Run(() => ExecuteAsync(job, product, prompt, options, cancellation));
    }

    private async Task ExecuteAsync(
        AgentRunJob job, AgentProduct product, string prompt, AgentRunOptions options, CancellationTokenSource cancellation)
    {
        var token = cancellation.Token;
        try
        {
            using var scope = _scopes.CreateScope();
            var loop = scope.ServiceProvider.GetRequiredService<IAgentLoopService>();
            await foreach (var evt in loop.RunStreamAsync(product, prompt, options, token).WithCancellation(token))
            {
                if (evt.Delta is not null)
                {
                    job.PublishDelta(evt.Delta);
                }
                else if (evt.Step is not null)
                {
                    job.AppendStep(evt.Step, AiAgentEndpoints.MapStep(evt.Step));
                    Save();
                }
                else if (evt.Error is not null)
                {
                    job.CompleteWithError(evt.Error);
                }
                else
                {
                    job.Complete(evt.Status ?? AgentRunStatus.Completed, evt.FinalAnswer ?? string.Empty, evt.Plan!);
                    var metering = scope.ServiceProvider.GetService<IUsageMeteringService>();
                    if (metering is not null)
                    {
                        await metering.RecordEventAsync(
                            "ai_tokens_used",
                            Math.Clamp(job.CoreSteps.Count, 1, AiAgentEndpoints.MeteredStepCeiling),
                            JsonSerializer.Serialize(new { source = "ai_agent_run" }));
                        job.MarkTerminalMetered();
                    }
                }
            }

            if (!job.IsTerminal && !job.IsPaused)
                job.CompleteWithError("The agent run ended without an outcome.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            job.Pause(StoppedByUser);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Agent run {RunId} failed", job.Id);
            job.CompleteWithError(ex.Message);
        }
        finally
        {
            _active.TryRemove(new KeyValuePair<string, CancellationTokenSource>(job.Id, cancellation));
            cancellation.Dispose();
            Prune();
            Save();
        }
    }

    /// <summary>Keeps every unfinished run and the newest <see cref="RetentionLimit"/> finished ones.</summary>
    private void Prune()
    {
        var finished = _runs.Values
            .Where(job => job.IsTerminal)
            .OrderByDescending(job => job.CompletedAt ?? job.StartedAt)
            .Skip(RetentionLimit)
            .ToList();
        foreach (var job in finished)
            _runs.TryRemove(job.Id, out _);
    }

    private void Load()
    {
        if (!File.Exists(_history.HistoryPath))
            return;
        try
        {
            var records = JsonSerializer.Deserialize<List<AgentRunHistoryRecord>>(File.ReadAllText(_history.HistoryPath), HistoryJson) ?? [];
            foreach (var record in records)
                _runs[record.Snapshot.RunId] = AgentRunJob.FromHistoryRecord(record);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            _logger.LogWarning(ex, "Agent run history {Path} could not be read; starting with none", _history.HistoryPath);
        }
    }

    private void Save()
    {
        lock (_saveGate)
        {
            try
            {
                var directory = Path.GetDirectoryName(_history.HistoryPath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                var records = _runs.Values.OrderBy(job => job.StartedAt).Select(job => job.HistoryRecord()).ToList();
                File.WriteAllText(_history.HistoryPath, JsonSerializer.Serialize(records, HistoryJson));
            }
            catch (IOException ex)
            {
                _logger.LogWarning(ex, "Agent run history {Path} could not be written", _history.HistoryPath);
            }
        }
    }

    private static Error ConcurrencyLimit() => Error.Create(
        "AGENT_RUN_CONCURRENCY_LIMIT", $"At most {MaxConcurrentRuns} agent runs can execute at once. Stop one or wait for it to finish.");
}
