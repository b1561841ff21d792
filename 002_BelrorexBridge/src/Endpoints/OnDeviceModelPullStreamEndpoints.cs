/*
 * Streams the progress of pulling and activating an on-device model as newline-delimited JSON. The
 * POST handler validates the model id, then runs PullAndActivateAsync on a background task that
 * feeds events into a channel. Progress callbacks arrive through ChannelProgress, and a final done
 * or error event follows unless the pull was cancelled. The request thread drains the channel,
 * writing and flushing each event as one JSON line so clients see progress live. Completing the
 * writer in the finally block is what ends that read loop.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Bridge.Endpoints;

public static class OnDeviceModelPullStreamEndpoints
{
    public static RouteGroupBuilder MapOnDeviceModelPullStreamEndpoints(this RouteGroupBuilder group)
    {
        group.MapPost("/ai/models/pull/stream", async (
            OnDeviceModelPullRequest request,
            [Microsoft.AspNetCore.Mvc.FromServices] IOnDeviceModelSetup setup,
            HttpContext httpContext,
            CancellationToken cancellationToken) =>
        {
            // Set before validation so even the 400 error body goes out as NDJSON; the status code
            // has to be set before the first write, because writing starts the response.
            httpContext.Response.ContentType = "application/x-ndjson";
            if (string.IsNullOrWhiteSpace(request.ModelId))
            {
                httpContext.Response.StatusCode = StatusCodes.Status400BadRequest;
                await WriteEventAsync(
                    httpContext,
                    new ModelPullEvent { Type = "error", Error = "modelId is required" },
                    cancellationToken);
                return;
            }

            // Unbounded, so Report never blocks the download; SingleWriter is false because
            // progress callbacks and the final result write may come from different threads.
            var channel = Channel.CreateUnbounded<ModelPullEvent>(new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false
            });
            var progress = new ChannelProgress(channel.Writer);

            var pullTask = Task.Run(async () =>
            {
                try
                {
                    // The request's token is passed through, so a client disconnect cancels the
                    // download itself.
                    var result = await setup.PullAndActivateAsync(request.ModelId, progress, cancellationToken);
                    channel.Writer.TryWrite(result.IsSuccess
                        ? new ModelPullEvent { Type = "done", Model = result.Value }
                        : new ModelPullEvent { Type = "error", Error = result.Error.Message });
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Any other failure becomes an error event; cancellation writes nothing, since
                    // the client is no longer listening.
                    channel.Writer.TryWrite(new ModelPullEvent { Type = "error", Error = ex.Message });
                }
                finally
                {
                    // Completion must happen on every path, or the read loop below would wait
                    // forever.
                    channel.Writer.Complete();
                }
            }, cancellationToken);

            try
            {
                // A client disconnect cancels the read and ends the loop quietly.
                await foreach (var evt in channel.Reader.ReadAllAsync(cancellationToken))
                    await WriteEventAsync(httpContext, evt, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }

            // Awaited so the handler does not return while the pull task is still running.
            await pullTask;
        });

        return group;
    }

    private static async Task WriteEventAsync(HttpContext http, ModelPullEvent evt, CancellationToken ct)
    {
        // Camel-case names with null properties omitted, so each line carries only the fields set
        // for its event type.
        var json = JsonSerializer.Serialize(evt, NdjsonOptions);
        await http.Response.WriteAsync(json + "\n", ct);
        await http.Response.Body.FlushAsync(ct);
    }

    private static readonly JsonSerializerOptions NdjsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private sealed class ChannelProgress : IProgress<DownloadProgress>
    {
        private readonly ChannelWriter<ModelPullEvent> _writer;

        public ChannelProgress(ChannelWriter<ModelPullEvent> writer)
        {
            _writer = writer;
        }

        public void Report(DownloadProgress value)
        {
            // TryWrite on an unbounded channel fails only once the writer is completed, so reports
            // arriving after completion are dropped.
            _writer.TryWrite(new ModelPullEvent { Type = "progress", Progress = value });
        }
    }
}

/// <summary>
/// Wire shape of each streamed line; Type is progress, done or error, and it decides which of the
/// other properties the handler sets.
/// </summary>
public record ModelPullEvent
{
    public string Type { get; init; } = string.Empty;

    public DownloadProgress Progress { get; init; }

    public ModelInfo Model { get; init; }

    public string Error { get; init; }
}
