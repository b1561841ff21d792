using Belrorex.Core;

namespace Belrorex.Bridge.Services.FleetSync;

/// <summary>
/// Agent-side client of the fleet server: registration, heartbeats, aggregates, alerts, config and
/// commands. Network failures come back as failed results; they never throw.
/// </summary>
public interface IFleetSyncService
{
    Task<Result<AgentRegistration>> RegisterAsync(CancellationToken ct = default);
    Task<Result<HeartbeatResponse>> SendHeartbeatAsync(CancellationToken ct = default);
    Task<Result> PushDailyAggregateAsync(DailyAggregate aggregate, CancellationToken ct = default);
    Task<Result<FleetConfig?>> PollConfigAsync(CancellationToken ct = default);
    Task<Result> PushAlertAsync(FleetAlert alert, CancellationToken ct = default);
    Task<Result<IReadOnlyList<RemoteCommand>>> PollCommandsAsync(CancellationToken ct = default);
    Task<Result> AcknowledgeCommandAsync(CommandResult result, CancellationToken ct = default);
}
