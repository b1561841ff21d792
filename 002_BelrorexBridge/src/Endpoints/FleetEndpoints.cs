/*
 * Maps the fleet HTTP API under one /fleet route group, split between calls made by network agents
 * and calls made by dashboards, with every handler reading and writing through the injected
 * IFleetRepository. An agent registers first and gets back a generated id, which it then passes as
 * agentId on heartbeats, aggregates, alerts, config polls, command polls and command results.
 * Dashboards list and summarise agents, query alerts, push versioned config and queue commands
 * into that same repository. Agent status is stored as last reported, but the dashboard reads
 * recompute it from the heartbeat time, so stored status is never returned as-is to dashboards.
 */
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Services;
using Belrorex.Bridge.Services.FleetSync;

namespace Belrorex.Bridge.Endpoints;

/// <summary>
/// Fleet server-side endpoints. Agents POST here to register,
/// heartbeat, push aggregates and alerts, and poll for config and commands.
/// </summary>
public static class FleetEndpoints
{
    /// <summary>
    /// Extension method that registers all routes on the given builder and returns that builder so
    /// the call can be chained during startup.
    /// </summary>
    public static IEndpointRouteBuilder MapFleetEndpoints(this IEndpointRouteBuilder app)
    {
        // ----------------------------------------------------------------
        // Agent-side (used by the client running on each network agent)
        // ----------------------------------------------------------------
        var fleet = app.MapGroup("/fleet");

        // POST /fleet/register — agent announces itself on startup
        fleet.MapPost("/register", async (
            RegisterAgentRequest request,
            [Microsoft.AspNetCore.Mvc.FromServices] IFleetRepository repo,
            [Microsoft.AspNetCore.Mvc.FromServices] Belrorex.Bridge.Auth.IApiKeyValidator apiKeys,
            CancellationToken ct) =>
        {
            // Checks run in a fixed order: API key present, then key accepted by the validator,
            // then hostname present, so a request with a bad key gets 401 before any hostname
            // check.
            if (string.IsNullOrWhiteSpace(request.ApiKey))
                return Results.BadRequest(new { error = "api_key is required" });
            if (await apiKeys.ValidateAsync(request.ApiKey) is null)
                return Results.Unauthorized();
            if (string.IsNullOrWhiteSpace(request.Hostname))
                return Results.BadRequest(new { error = "hostname is required" });

            // A fresh id comes from a new GUID on each call, so an agent that registers twice is
            // stored as two separate agents; the "N" format gives 32 hex digits with no hyphens
            // after the agt_ prefix.
            var agentId = $"agt_{Guid.NewGuid():N}";
            // One timestamp is used for both LastHeartbeat and RegisteredAt, so a just-registered
            // agent has identical values in the two fields.
            var now = DateTime.UtcNow;

            var agent = new AgentInfo(
                AgentId: agentId,
                Hostname: request.Hostname,
                Os: request.Os,
                BridgeVersion: request.BridgeVersion,
                ListenerCount: request.ListenerCount,
                Status: AgentStatus.Healthy,
                LastHeartbeat: now,
                RegisteredAt: now);

            await repo.UpsertAgentAsync(agent, ct);

            // The returned config version is 0, so the agent's first /fleet/config poll sends
            // currentVersion 0 and receives any stored config whose version is above 0.
            var response = new AgentRegistration(AgentId: agentId, ConfigVersion: 0, 300);
            return Results.Ok(response);
        });

        // POST /fleet/heartbeat — agent reports health
        fleet.MapPost("/heartbeat", async (
            HeartbeatPayload payload,
            [Microsoft.AspNetCore.Mvc.FromServices] IFleetRepository repo,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(payload.AgentId))
                return Results.BadRequest(new { error = "agentId is required" });

            // Heartbeats only update existing agents; an unknown id returns 404 so the agent knows
            // to call /register again and get a new id.
            var agent = await repo.GetAgentAsync(payload.AgentId, ct);
            if (agent is null)
                return Results.NotFound(new { error = "Agent not found. Re-registration required." });

            // The record is copied with the reported status, listener count and version, and
            // LastHeartbeat is set from the server clock, not from the payload.
            var updated = agent with
            {
                Status = payload.Status,
                ListenerCount = payload.ListenerCount,
                BridgeVersion = payload.Version,
                LastHeartbeat = DateTime.UtcNow
            };

            await repo.UpsertAgentAsync(updated, ct);

            var pendingCommands = await repo.GetPendingCommandsAsync(payload.AgentId, ct);
            // Only the ids of pending commands are returned, and the list is null rather than
            // empty when none are pending; the agent fetches full command bodies from GET
            // /fleet/commands.
            var response = new HeartbeatResponse(
                Acknowledged: true,
                PendingCommandIds: pendingCommands.Count > 0
                    ? pendingCommands.Select(c => c.CommandId).ToList()
                    : null);

            return Results.Ok(response);
        });

        // POST /fleet/aggregate — agent pushes a daily stats summary
        fleet.MapPost("/aggregate", async (
            DailyAggregate aggregate,
            [Microsoft.AspNetCore.Mvc.FromServices] IFleetRepository repo,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(aggregate.AgentId))
                return Results.BadRequest(new { error = "agentId is required" });

            // The aggregate is passed to the repository unchanged; only the presence of AgentId is
            // checked here.
            await repo.SaveDailyAggregateAsync(aggregate, ct);
            return Results.Ok(new { saved = true });
        });

        // GET /fleet/config — agent fetches its assigned config
        // Query params: agentId, currentVersion (agent sends its current version)
        fleet.MapGet("/config", async (
            string agentId,
            int currentVersion,
            [Microsoft.AspNetCore.Mvc.FromServices] IFleetRepository repo,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(agentId))
                return Results.BadRequest(new { error = "agentId is required" });

            // Version gate: with a stored version of 3, an agent sending currentVersion 2 gets 200
            // with the config, while one sending 3 or higher gets 204, as does any agent with no
            // config stored.
            var config = await repo.GetConfigForAgentAsync(agentId, ct);

            // If agent is already current, avoid returning the config payload
            if (config is null || config.ConfigVersion <= currentVersion)
                return Results.NoContent();

            return Results.Ok(config);
        });

        // POST /fleet/alerts — agent pushes a fired alert
        fleet.MapPost("/alerts", async (
            FleetAlert alert,
            [Microsoft.AspNetCore.Mvc.FromServices] IFleetRepository repo,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(alert.AgentId))
                return Results.BadRequest(new { error = "agentId is required" });

            await repo.SaveAlertAsync(alert, ct);
            return Results.Ok(new { saved = true });
        });

        // GET /fleet/commands — agent polls for pending commands
        // Query param: agentId
        fleet.MapGet("/commands", async (
            string agentId,
            [Microsoft.AspNetCore.Mvc.FromServices] IFleetRepository repo,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(agentId))
                return Results.BadRequest(new { error = "agentId is required" });

            // Returns the repository's pending list as-is; this call does not acknowledge or
            // remove commands, so they keep appearing until a result is posted.
            var commands = await repo.GetPendingCommandsAsync(agentId, ct);
            return Results.Ok(commands);
        });

        // POST /fleet/commands/{commandId}/result — agent reports command outcome
        fleet.MapPost("/commands/{commandId}/result", async (
            string commandId,
            CommandResultRequest body,
            [Microsoft.AspNetCore.Mvc.FromServices] IFleetRepository repo,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(body.AgentId))
                return Results.BadRequest(new { error = "agentId is required" });

            // The command id comes from the route while the agent id, outcome, error text and
            // duration come from the body; AcknowledgeCommandAsync receives both ids.
            var result = new CommandResult(commandId, body.Success, body.ErrorMessage, body.DurationMs);
            await repo.AcknowledgeCommandAsync(body.AgentId, result, ct);
            return Results.Ok(new { acknowledged = true });
        });

        // ----------------------------------------------------------------
        // Dashboard-side (dashboards query these)
        // ----------------------------------------------------------------

        // GET /fleet/agents — list all registered agents with computed status
        fleet.MapGet("/agents", async (
            [Microsoft.AspNetCore.Mvc.FromServices] IFleetRepository repo,
            CancellationToken ct) =>
        {
            var agents = await repo.GetAllAgentsAsync(ct);
            // One "now" is captured so every agent in the list is judged against the same instant.
            var now = DateTime.UtcNow;

            // Recompute status from heartbeat freshness at read time
            var withStatus = agents
                .Select(a => a with
                {
                    Status = AgentStatusCalculator.FromLastHeartbeat(a.LastHeartbeat, now)
                })
                .ToList();

            return Results.Ok(withStatus);
        });

        // GET /fleet/agents/{agentId} — single agent detail
        fleet.MapGet("/agents/{agentId}", async (
            string agentId,
            [Microsoft.AspNetCore.Mvc.FromServices] IFleetRepository repo,
            CancellationToken ct) =>
        {
            // No empty-id check is done here; an unknown id gives a bare 404 without an error
            // body.
            var agent = await repo.GetAgentAsync(agentId, ct);
            if (agent is null)
                return Results.NotFound();

            // This call passes no reference time, unlike the list and summary handlers, which pass
            // a captured "now".
            var status = AgentStatusCalculator.FromLastHeartbeat(agent.LastHeartbeat);
            return Results.Ok(agent with { Status = status });
        });

        // GET /fleet/summary — fleet-wide snapshot for dashboards
        fleet.MapGet("/summary", async (
            [Microsoft.AspNetCore.Mvc.FromServices] IFleetRepository repo,
            CancellationToken ct) =>
        {
            var agents = await repo.GetAllAgentsAsync(ct);
            var now = DateTime.UtcNow;

            // Counts agents per computed status; statuses with no agents are absent from the
            // dictionary rather than present with 0.
            var statuses = agents
                .Select(a => AgentStatusCalculator.FromLastHeartbeat(a.LastHeartbeat, now))
                .GroupBy(s => s)
                .ToDictionary(g => g.Key, g => g.Count());

            // The alert count covers all agents and all severities over the 24 hours before the
            // captured "now".
            var recentAlerts = await repo.GetAlertsAsync(
                agentId: null,
                minSeverity: null,
                since: now.AddHours(-24),
                ct: ct);

            // TotalInterfaces is the sum of the stored ListenerCount values. Health example: 8
            // agents with 6 Healthy gives 6/8*100 = 75.0 after rounding to one decimal; the double
            // cast keeps the division from truncating to 0, and an empty fleet reports 100.0.
            var summary = new FleetSummary(
                TotalAgents: agents.Count,
                TotalInterfaces: agents.Sum(a => a.ListenerCount),
                AlertsLast24Hours: recentAlerts.Count,
                OverallHealthPercentage: Math.Round(
                    agents.Count > 0
                        ? (double)statuses.GetValueOrDefault(AgentStatus.Healthy, 0) / agents.Count * 100
                        : 100.0,
                    1),
                AgentsByStatus: statuses);

            return Results.Ok(summary);
        });

        // GET /fleet/alerts — query fleet alerts with optional filters
        fleet.MapGet("/alerts", async (
            string? agentId,
            string? minSeverity,
            int? hours,
            [Microsoft.AspNetCore.Mvc.FromServices] IFleetRepository repo,
            CancellationToken ct) =>
        {
            // A severity string that does not parse, such as a misspelt name, leaves minSev null,
            // so the query runs with no severity filter instead of failing; parsing ignores case.
            AlertSeverity? minSev = null;
            if (!string.IsNullOrWhiteSpace(minSeverity) &&
                Enum.TryParse<AlertSeverity>(minSeverity, ignoreCase: true, out var parsed))
                minSev = parsed;

            // For example hours=6 sets since to six hours before the current UTC time; omitting
            // hours leaves since null.
            DateTime? since = hours.HasValue
                ? DateTime.UtcNow.AddHours(-hours.Value)
                : null;

            // Any null filter is forwarded as null, so with no query parameters the repository is
            // asked for alerts with no agent, severity or time limit.
            var alerts = await repo.GetAlertsAsync(agentId, minSev, since, ct);
            return Results.Ok(alerts);
        });

        // PUT /fleet/agents/{agentId}/config — dashboard pushes config to an agent
        fleet.MapPut("/agents/{agentId}/config", async (
            string agentId,
            FleetConfig config,
            [Microsoft.AspNetCore.Mvc.FromServices] IFleetRepository repo,
            CancellationToken ct) =>
        {
            // The config is saved under the route's agentId with the version carried in the body;
            // agents only pick it up when that version exceeds the one they report to
            // /fleet/config.
            await repo.SaveConfigAsync(agentId, config, ct);
            return Results.Ok(new { saved = true, configVersion = config.ConfigVersion });
        });

        // POST /fleet/agents/{agentId}/commands — dashboard queues a command
        fleet.MapPost("/agents/{agentId}/commands", async (
            string agentId,
            IssueCommandRequest request,
            [Microsoft.AspNetCore.Mvc.FromServices] IFleetRepository repo,
            CancellationToken ct) =>
        {
            // The command text is checked before the repository lookup, so an empty command
            // returns 400 even for an unknown agent.
            if (string.IsNullOrWhiteSpace(request.Command))
                return Results.BadRequest(new { error = "command is required" });

            var agent = await repo.GetAgentAsync(agentId, ct);
            if (agent is null)
                return Results.NotFound(new { error = "Agent not found" });

            // A missing reason is stored as an empty string, and the command id is a GUID in
            // 32-hex-digit form; this id is what heartbeats list and what the agent posts back to
            // /commands/{commandId}/result.
            var command = new RemoteCommand(
                CommandId: Guid.NewGuid().ToString("N"),
                Command: request.Command,
                Reason: request.Reason ?? string.Empty,
                IssuedAt: DateTime.UtcNow);

            await repo.SaveCommandAsync(agentId, command, ct);
            return Results.Ok(new { commandId = command.CommandId, queued = true });
        });

        // Returning the builder lets startup code chain further mappings after this call.
        return app;
    }
}
