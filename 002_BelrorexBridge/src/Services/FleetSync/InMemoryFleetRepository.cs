/*
 * Holds the portal's fleet data in process memory, so everything is lost when the process ends.
 * Agents and configs are replaced by key, while aggregates and alerts are only ever appended.
 * Saved commands are kept in a per-agent list, and acknowledged command IDs are kept in a separate
 * per-agent set. The pending list is worked out at read time by subtracting the acknowledged IDs;
 * commands are never removed.
 */
using System.Collections.Concurrent;

namespace Belrorex.Bridge.Services.FleetSync;

/// <summary>
/// <para><b>What:</b> In-memory implementation of <see cref="IFleetRepository"/>. Used when no database is configured.</para>
/// <para><b>Why:</b> Allows portal to run in standalone mode without PostgreSQL.</para>
/// <para><b>How:</b> All data stored in thread-safe concurrent collections.</para>
/// </summary>
public class InMemoryFleetRepository : IFleetRepository
{
    /// <summary>
    /// Keyed by AgentId; an upsert overwrites the whole record, so the last write wins.
    /// </summary>
    private readonly ConcurrentDictionary<string, AgentInfo> _agents = new();
    /// <summary>
    /// Unordered and append-only; pushing the same aggregate twice stores it twice.
    /// </summary>
    private readonly ConcurrentBag<DailyAggregate> _aggregates = new();
    private readonly ConcurrentBag<FleetAlert> _alerts = new();
    /// <summary>
    /// The inner List is not thread-safe, so code that touches it locks on the list instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<RemoteCommand>> _pendingCommands = new();
    /// <summary>
    /// Per-agent sets of acknowledged command IDs; an ID added twice is stored only once.
    /// </summary>
    private readonly ConcurrentDictionary<string, HashSet<string>> _acknowledgedCommandIds = new();
    private readonly ConcurrentDictionary<string, FleetConfig?> _configs = new();

    /// <inheritdoc />
    public Task<AgentInfo?> GetAgentAsync(string agentId, CancellationToken ct = default)
    {
        _agents.TryGetValue(agentId, out var agent);
        return Task.FromResult(agent);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<AgentInfo>> GetAllAgentsAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<AgentInfo>>(_agents.Values.ToList());

    /// <inheritdoc />
    public Task UpsertAgentAsync(AgentInfo agent, CancellationToken ct = default)
    {
        _agents[agent.AgentId] = agent;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task SaveDailyAggregateAsync(DailyAggregate aggregate, CancellationToken ct = default)
    {
        _aggregates.Add(aggregate);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task SaveAlertAsync(FleetAlert alert, CancellationToken ct = default)
    {
        _alerts.Add(alert);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<FleetAlert>> GetAlertsAsync(
        string? agentId = null, AlertSeverity? minSeverity = null, DateTime? since = null,
        CancellationToken ct = default)
    {
        IEnumerable<FleetAlert> query = _alerts;
        if (agentId is not null) query = query.Where(a => a.AgentId == agentId);
        if (minSeverity.HasValue) query = query.Where(a => a.Severity >= minSeverity.Value);
        if (since.HasValue) query = query.Where(a => a.AlertedAt >= since.Value);
        // Filters combine with AND and each is skipped when null. Results come newest first
        // because the bag has no order of its own.
        return Task.FromResult<IReadOnlyList<FleetAlert>>(query.OrderByDescending(a => a.AlertedAt).ToList());
    }

    /// <inheritdoc />
    public Task SaveCommandAsync(string agentId, RemoteCommand command, CancellationToken ct = default)
    {
        // The collection expression creates an empty List the first time an agent gets a command.
        var list = _pendingCommands.GetOrAdd(agentId, _ => []);
        lock (list) { list.Add(command); }
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<RemoteCommand>> GetPendingCommandsAsync(string agentId, CancellationToken ct = default)
    {
        if (!_pendingCommands.TryGetValue(agentId, out var commands))
            return Task.FromResult<IReadOnlyList<RemoteCommand>>(Array.Empty<RemoteCommand>());

        // Creates an empty set for the agent if none exists yet, so the filter below always has a
        // set to check.
        var acked = _acknowledgedCommandIds.GetOrAdd(agentId, _ => []);
        lock (commands)
        {
            // For example, if commands A, B and C were saved and B was acknowledged, A and C are
            // returned. The result is a copy taken while holding the lock.
            var pending = commands.Where(c => !acked.Contains(c.CommandId)).ToList();
            return Task.FromResult<IReadOnlyList<RemoteCommand>>(pending);
        }
    }

    /// <inheritdoc />
    public Task AcknowledgeCommandAsync(string agentId, CommandResult result, CancellationToken ct = default)
    {
        var acked = _acknowledgedCommandIds.GetOrAdd(agentId, _ => []);
        lock (acked) { acked.Add(result.CommandId); }
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task SaveConfigAsync(string orgApiKey, FleetConfig config, CancellationToken ct = default)
    {
        // Configs are stored under the org API key passed in, replacing any earlier config for
        // that key.
        _configs[orgApiKey] = config;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<FleetConfig?> GetConfigForAgentAsync(string agentId, CancellationToken ct = default)
    {
        _configs.TryGetValue(agentId, out var config);
        return Task.FromResult(config);
    }
}
