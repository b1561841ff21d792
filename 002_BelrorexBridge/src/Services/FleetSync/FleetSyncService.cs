/*
 * Connects this agent to a central portal over HTTP: it registers, sends heartbeats, daily
 * aggregates, alerts and command results, and polls for new config and pending commands, all under
 * the configured FleetSync.BaseUrl. Each method reads the FleetSync options on every call and
 * stops early when sync is disabled, but the early result differs by method: register, heartbeat
 * and aggregate push return failures, while alert, polling and acknowledgement return success or
 * an empty value. The agent ID held by the identity service is the shared state: RegisterAsync
 * saves it, SendHeartbeatAsync registers first when it is missing, and the polling methods skip
 * the call without it. Network errors are caught and turned into Result values, so callers never
 * see an HttpRequestException.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using Belrorex.Bridge.Configuration;
using Belrorex.Core;

namespace Belrorex.Bridge.Services.FleetSync;

/// <summary>
/// <para><b>What:</b> <see cref="IFleetSyncService"/> implementation that communicates with the central Belrorex portal via HTTP.</para>
/// <para><b>Why:</b> Separates fleet mesh communication concerns from local monitoring, ensuring offline resilience.</para>
/// <para><b>How:</b> Uses an injected <see cref="HttpClient"/>. Network failures are caught and reported through <see cref="Result"/> — local monitoring is never affected.</para>
/// </summary>
public class FleetSyncService : IFleetSyncService
{
    /// <summary>
    /// One shared serializer setup for every request and response: camelCase property names, enums
    /// written as their names, and null properties left out of outgoing JSON.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly IAgentIdentityService _identity;
    private readonly IOptions<LoftConfiguration> _config;
    private readonly HttpClient _http;
    private readonly ILogger<FleetSyncService> _logger;

    public FleetSyncService(
        IAgentIdentityService identity,
        IOptions<LoftConfiguration> config,
        HttpClient http,
        ILogger<FleetSyncService> logger)
    {
        _identity = identity;
        _config = config;
        _http = http;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<Result<AgentRegistration>> RegisterAsync(CancellationToken ct = default)
    {
        // Options are read through IOptions on each call rather than cached in the constructor.
        var fleet = _config.Value.FleetSync;
        if (!fleet.Enabled)
            return Result.Failure<AgentRegistration>("Fleet sync is disabled. Enable it via FleetSync.Enabled = true.");

        // ListenerCount is always 0 here. The agent version is this assembly's version, or
        // "unknown" when the assembly has none.
        var request = new RegisterAgentRequest(
            Environment.MachineName,
            RuntimeInformation.OSDescription,
            Environment.Version.ToString(),
            typeof(FleetSyncService).Assembly.GetName().Version?.ToString() ?? "unknown",
            ListenerCount: 0,
            ApiKey: fleet.ApiKey);

        try
        {
            // Only HttpRequestException is caught below, so cancellation and JSON parsing errors
            // still reach the caller.
            var response = await _http.PostAsJsonAsync($"{fleet.BaseUrl}/api/fleet/register", request, _json, ct);
            if (!response.IsSuccessStatusCode)
            {
                // The portal's raw response body goes into the error message to show why
                // registration was refused.
                var body = await response.Content.ReadAsStringAsync(ct);
                return Result.Failure<AgentRegistration>(
                    Error.Create("REGISTRATION_FAILED", $"Portal returned {(int)response.StatusCode}: {body}"));
            }

            // A success status with a null JSON body is treated as a failure, so no identity is
            // saved.
            var registration = await response.Content.ReadFromJsonAsync<AgentRegistration>(_json, ct);
            if (registration is null)
                return Result.Failure<AgentRegistration>("Portal returned empty registration response.");

            // The ID is saved before returning, so later heartbeat, poll and acknowledgement calls
            // in this process find it through GetAgentId.
            _identity.SaveAgentId(registration.AgentId);
            _logger.LogInformation("Agent registered with ID {AgentId}", registration.AgentId);

            return Result.Success(registration);
        }
        catch (HttpRequestException ex)
        {
            // Network failure — agent stays running with local monitoring active
            _logger.LogWarning(ex, "Network error during agent registration");
            return Result.Failure<AgentRegistration>(Error.Create("NETWORK_ERROR", ex.Message));
        }
    }

    /// <inheritdoc />
    public async Task<Result<HeartbeatResponse>> SendHeartbeatAsync(CancellationToken ct = default)
    {
        var fleet = _config.Value.FleetSync;
        if (!fleet.Enabled)
            return Result.Failure<HeartbeatResponse>("Fleet sync is disabled.");

        // Without a saved ID the heartbeat registers first, so the first heartbeat can make two
        // portal requests; a registration failure is passed through unchanged as this call's
        // error.
        var agentId = _identity.GetAgentId();
        if (agentId is null)
        {
            // No local identity — try to self-register first
            var reg = await RegisterAsync(ct);
            if (reg.IsFailure)
                return Result.Failure<HeartbeatResponse>(reg.Error);
            agentId = reg.Value.AgentId;
        }

        // Uptime is Environment.TickCount64, the milliseconds since the machine started, cut to
        // whole seconds. For example, 90,061,500 ms is sent as 90061. Status is always Healthy and
        // ListenerCount is always 0.
        var payload = new HeartbeatPayload(
            agentId,
            typeof(FleetSyncService).Assembly.GetName().Version?.ToString() ?? "unknown",
            ListenerCount: 0,
            AgentStatus.Healthy,
            Environment.TickCount64 / 1000);

        try
        {
            var response = await _http.PostAsJsonAsync($"{fleet.BaseUrl}/api/fleet/heartbeat", payload, _json, ct);
            if (!response.IsSuccessStatusCode)
            {
                // The status code is logged here but left out of the returned failure message.
                _logger.LogWarning("Heartbeat rejected with status {Status}", response.StatusCode);
                return Result.Failure<HeartbeatResponse>("Heartbeat rejected by portal.");
            }

            var result = await response.Content.ReadFromJsonAsync<HeartbeatResponse>(_json, ct);
            // If the portal sends a success status with an empty or null body, a HeartbeatResponse
            // constructed with true is returned.
            return Result.Success(result ?? new HeartbeatResponse(true));
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Network error during heartbeat — agent continues monitoring normally");
            return Result.Failure<HeartbeatResponse>(Error.Create("NETWORK_ERROR", ex.Message));
        }
    }

    /// <inheritdoc />
    public async Task<Result> PushDailyAggregateAsync(DailyAggregate aggregate, CancellationToken ct = default)
    {
        var fleet = _config.Value.FleetSync;
        if (!fleet.Enabled)
            return Result.Failure("Fleet sync is disabled.");

        // Up to four POSTs are made. After attempts one, two and three the method waits 2, 4 and
        // then 8 seconds, 14 seconds in all; after the fourth it does not wait.
        const int maxAttempts = 4;
        var delay = TimeSpan.FromSeconds(2);

        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                var response = await _http.PostAsJsonAsync($"{fleet.BaseUrl}/api/fleet/aggregate", aggregate, _json, ct);
                // A success status returns at once. Any other status below 500 returns a failure
                // without retrying. Statuses of 500 and above, like network errors, fall through
                // to the backoff and are tried again.
                if (response.IsSuccessStatusCode)
                {
                    _logger.LogDebug("Daily aggregate pushed for {Date}", aggregate.Date);
                    return Result.Success();
                }

                // 5xx: retry; 4xx: giving up permanently
                if ((int)response.StatusCode < 500)
                {
                    var body = await response.Content.ReadAsStringAsync(ct);
                    return Result.Failure($"Portal rejected aggregate ({(int)response.StatusCode}): {body}");
                }
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, "Network error pushing daily aggregate (attempt {Attempt}/{Max})",
                    attempt + 1, maxAttempts);
            }

            // Exponential backoff: 2s, 4s, 8s
            if (attempt < maxAttempts - 1)
            {
                // The wait observes the token, so cancelling during backoff throws instead of
                // returning a Result.
                await Task.Delay(delay, ct);
                delay = TimeSpan.FromSeconds(delay.TotalSeconds * 2);
            }
        }

        // Reached only when all four attempts ended in a 5xx status or a network error.
        return Result.Failure($"Failed to push daily aggregate after {maxAttempts} attempts.");
    }

    /// <inheritdoc />
    public async Task<Result<FleetConfig?>> PollConfigAsync(CancellationToken ct = default)
    {
        var fleet = _config.Value.FleetSync;
        if (!fleet.Enabled)
            return Result.Success<FleetConfig?>(null);

        var agentId = _identity.GetAgentId();
        if (agentId is null)
            return Result.Success<FleetConfig?>(null); // No identity = no config sync yet, not an error

        try
        {
            // The agent ID is URL-escaped; the local version is sent so the portal can answer 204
            // when nothing has changed.
            var url = $"{fleet.BaseUrl}/api/fleet/config?agentId={Uri.EscapeDataString(agentId)}&currentVersion={fleet.LocalConfigVersion}";
            var response = await _http.GetAsync(url, ct);

            // 204 No Content means config is up to date
            if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                return Result.Success<FleetConfig?>(null);

            if (!response.IsSuccessStatusCode)
                return Result.Failure<FleetConfig?>($"Config poll failed with {(int)response.StatusCode}");

            // For example, with LocalConfigVersion 5, a returned version of 5 or 4 yields null,
            // and only version 6 or higher is passed on to the caller.
            var config = await response.Content.ReadFromJsonAsync<FleetConfig>(_json, ct);
            // Anti-rollback: reject versions at or below the agent's current local version.
            if (config is null || config.ConfigVersion <= fleet.LocalConfigVersion)
            {
                if (config is not null)
                    _logger.LogDebug("Config version {v} not newer than local {local} — skipping",
                        config.ConfigVersion, fleet.LocalConfigVersion);
                // A null success means "keep the current config". It is returned when sync is
                // disabled, when there is no ID, on a 204 reply, on a stale version and when
                // offline, so callers cannot tell these cases apart.
                return Result.Success<FleetConfig?>(null);
            }

            return Result.Success<FleetConfig?>(config);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Network error polling config — agent uses existing config");
            // A network error gives the same null success as a 204, but a non-success HTTP status
            // returns a failure.
            return Result.Success<FleetConfig?>(null); // Offline: use existing config, don't fail
        }
    }

    /// <inheritdoc />
    public async Task<Result> PushAlertAsync(FleetAlert alert, CancellationToken ct = default)
    {
        var fleet = _config.Value.FleetSync;
        if (!fleet.Enabled)
            return Result.Success(); // Silently skip — fleet sync is optional

        try
        {
            // The alert object is posted as it stands; no agent ID is added here.
            var response = await _http.PostAsJsonAsync($"{fleet.BaseUrl}/api/fleet/alerts", alert, _json, ct);
            return response.IsSuccessStatusCode
                ? Result.Success()
                : Result.Failure($"Alert push failed with {(int)response.StatusCode}");
        }
        catch (HttpRequestException ex)
        {
            // Non-fatal: the alert was already raised locally
            _logger.LogWarning(ex, "Network error pushing alert — alert continues locally");
            return Result.Failure(Error.Create("NETWORK_ERROR", ex.Message));
        }
    }

    /// <inheritdoc />
    public async Task<Result<IReadOnlyList<RemoteCommand>>> PollCommandsAsync(CancellationToken ct = default)
    {
        var fleet = _config.Value.FleetSync;
        if (!fleet.Enabled)
            return Result.Success<IReadOnlyList<RemoteCommand>>(Array.Empty<RemoteCommand>());

        var agentId = _identity.GetAgentId();
        if (agentId is null)
            return Result.Success<IReadOnlyList<RemoteCommand>>(Array.Empty<RemoteCommand>());

        try
        {
            var url = $"{fleet.BaseUrl}/api/fleet/commands?agentId={Uri.EscapeDataString(agentId)}";
            var response = await _http.GetAsync(url, ct);
            // A rejected poll is reported as an empty success rather than a failure, so callers
            // cannot tell it apart from having no commands.
            if (!response.IsSuccessStatusCode)
                return Result.Success<IReadOnlyList<RemoteCommand>>(Array.Empty<RemoteCommand>());

            var commands = await response.Content.ReadFromJsonAsync<List<RemoteCommand>>(_json, ct);
            return Result.Success<IReadOnlyList<RemoteCommand>>(commands ?? (IReadOnlyList<RemoteCommand>)Array.Empty<RemoteCommand>());
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Network error polling commands — continuing without commands");
            return Result.Success<IReadOnlyList<RemoteCommand>>(Array.Empty<RemoteCommand>());
        }
    }

    /// <inheritdoc />
    public async Task<Result> AcknowledgeCommandAsync(CommandResult result, CancellationToken ct = default)
    {
        var fleet = _config.Value.FleetSync;
        if (!fleet.Enabled)
            return Result.Success();

        var agentId = _identity.GetAgentId();
        // Unlike the polling methods, a missing ID is a failure here, because the portal needs to
        // know which agent ran the command.
        if (agentId is null)
            return Result.Failure("No agent ID — cannot acknowledge command.");

        try
        {
            // The command ID is escaped because it forms a path segment, not a query value.
            var url = $"{fleet.BaseUrl}/api/fleet/commands/{Uri.EscapeDataString(result.CommandId)}/result";
            // The body is an anonymous object that the camelCase policy writes as agentId and
            // result fields.
            var response = await _http.PostAsJsonAsync(url, new { agentId, result }, _json, ct);
            return response.IsSuccessStatusCode
                ? Result.Success()
                : Result.Failure($"Command acknowledgement failed with {(int)response.StatusCode}");
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Network error acknowledging command {Id}", result.CommandId);
            return Result.Failure(Error.Create("NETWORK_ERROR", ex.Message));
        }
    }
}
