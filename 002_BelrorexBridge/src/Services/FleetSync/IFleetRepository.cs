namespace Belrorex.Bridge.Services.FleetSync;

/// <summary>
/// Server-side store of the fleet: agents, their daily aggregates and alerts, pending commands and configs.
/// </summary>
public interface IFleetRepository
{
    Task<AgentInfo?> GetAgentAsync(string agentId, CancellationToken ct = default);
    Task<IReadOnlyList<AgentInfo>> GetAllAgentsAsync(CancellationToken ct = default);
    Task UpsertAgentAsync(AgentInfo agent, CancellationToken ct = default);
    Task SaveDailyAggregateAsync(DailyAggregate aggregate, CancellationToken ct = default);
    Task SaveAlertAsync(FleetAlert alert, CancellationToken ct = default);

    /// <summary>Alerts, newest first, optionally filtered by agent, minimum severity and age.</summary>
    Task<IReadOnlyList<FleetAlert>> GetAlertsAsync(
        string? agentId = null, AlertSeverity? minSeverity = null, DateTime? since = null,
        CancellationToken ct = default);

    Task SaveCommandAsync(string agentId, RemoteCommand command, CancellationToken ct = default);

    /// <summary>Commands issued to the agent that it has not yet acknowledged.</summary>
    Task<IReadOnlyList<RemoteCommand>> GetPendingCommandsAsync(string agentId, CancellationToken ct = default);

    Task AcknowledgeCommandAsync(string agentId, CommandResult result, CancellationToken ct = default);
    Task SaveConfigAsync(string orgApiKey, FleetConfig config, CancellationToken ct = default);
    Task<FleetConfig?> GetConfigForAgentAsync(string agentId, CancellationToken ct = default);
}
