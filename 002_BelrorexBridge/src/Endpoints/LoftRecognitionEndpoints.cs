/*
 * Registers two read-only GET routes on a route group that report channel recognition state from
 * the injected IChannelRecognitionService. The first summarizes every channel with counts per
 * status, and the second returns a single channel's state or a 404. The group is returned so that
 * calls can be chained.
 */
using Microsoft.AspNetCore.Mvc;
using Belrorex.Loft.Intelligence.Recognition;

namespace Belrorex.Bridge.Endpoints;

/// <summary>
/// Foundation for channel-context recognition.
/// These endpoints expose channel-recognition *foundation* state. They do not apply active
/// resolution or write per-channel settings.
/// </summary>
public static class LoftRecognitionEndpoints
{
    public static RouteGroupBuilder MapLoftRecognitionEndpoints(this RouteGroupBuilder group)
    {
        // Total is the full length of the list. It equals the sum of the four status counts only
        // when every state has one of those four statuses.
        group.MapGet("/v1/loft/channels/recognition", async (
            [FromServices] IChannelRecognitionService recognition,
            CancellationToken ct) =>
        {
            var states = await recognition.ListStatesAsync(ct);
            // Channels are sorted by InterfaceId with ordinal comparison, so the order depends on
            // neither the culture nor the order the service returns them in.
            return Results.Ok(new RecognitionSummary(
                Total: states.Count,
                Recognized: states.Count(s => s.Status == ChannelRecognitionStatus.Recognized),
                Ambiguous: states.Count(s => s.Status == ChannelRecognitionStatus.Ambiguous),
                Unknown: states.Count(s => s.Status == ChannelRecognitionStatus.Unknown),
                Learning: states.Count(s => s.Status == ChannelRecognitionStatus.Learning),
                Channels: states.OrderBy(s => s.InterfaceId, StringComparer.Ordinal).ToList()));
        });

        group.MapGet("/v1/loft/channels/{interfaceId}/recognition", async (
            string interfaceId,
            [FromServices] IChannelRecognitionService recognition,
            CancellationToken ct) =>
        {
            var state = await recognition.GetStateAsync(interfaceId, ct);
            // A null state means the service holds nothing for this id. It becomes a 404 that
            // echoes the requested interfaceId along with the error "no_observations".
            return state is null
                ? Results.NotFound(new { interfaceId, error = "no_observations" })
                : Results.Ok(state);
        });

        return group;
    }

    /// <summary>
    /// Serialized as the body of the summary route, with the counts first and the sorted channel
    /// states after them.
    /// </summary>
    public sealed record RecognitionSummary(
        int Total,
        int Recognized,
        int Ambiguous,
        int Unknown,
        int Learning,
        IReadOnlyList<ChannelRecognitionState> Channels);
}
