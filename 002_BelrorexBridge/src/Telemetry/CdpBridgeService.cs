using System.Diagnostics;
using System.Text.Json;

namespace Belrorex.Bridge.Telemetry;

/// <summary>
/// Server-side bridge from browser DevTools-protocol (CDP) events to OpenTelemetry: each event
/// becomes a span of the <see cref="SourceName"/> activity source, named after the CDP method, with
/// the event's scalar parameters as <c>cdp.*</c> tags. Spans only record while a listener (an OTel
/// exporter) subscribes to the source.
/// </summary>
public sealed class CdpBridgeService : IDisposable
{
    /// <summary>The activity source the spans are emitted on.</summary>
    public const string SourceName = "Belrorex.Bridge.Cdp";

    private readonly ActivitySource _source = new(SourceName);

    /// <summary>Emits one span per event; returns how many were recorded.</summary>
    public int Forward(IEnumerable<CdpEvent> events)
    {
        var recorded = 0;
        foreach (var evt in events)
        {
            using var activity = _source.StartActivity(evt.Method, ActivityKind.Client, default(ActivityContext),
                startTime: evt.Timestamp);
            if (activity is null)
                continue;

            if (evt.Params.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in evt.Params.EnumerateObject())
                {
                    object? value = property.Value.ValueKind switch
                    {
                        JsonValueKind.String => property.Value.GetString(),
                        JsonValueKind.Number => property.Value.GetDouble(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        _ => null,
                    };
                    if (value is not null)
                        activity.SetTag("cdp." + property.Name, value);
                }
            }

            recorded++;
        }

        return recorded;
    }

    /// <inheritdoc />
    public void Dispose() => _source.Dispose();
}

/// <summary>One DevTools-protocol event.</summary>
/// <param name="Method">The CDP method (e.g. "Network.responseReceived").</param>
/// <param name="Timestamp">When it happened.</param>
/// <param name="Params">The event's parameters.</param>
public sealed record CdpEvent(string Method, DateTimeOffset Timestamp, JsonElement Params);
