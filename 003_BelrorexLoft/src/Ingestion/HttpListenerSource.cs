/*
 * Receives messages as HTTP POST bodies and passes them to a consumer through a bounded channel.
 * Enumerating StreamMessagesAsync builds and starts the web host. Each of its three ingest routes
 * runs HandleIngestAsync, which checks optional Basic credentials and a non-blocking concurrency
 * limit, reads the body, picks a format, writes to the channel and replies ACK. If the host
 * faults, the channel is completed with that exception, so the consumer's loop ends with the
 * error. DisposeAsync shuts the host down and completes the channel.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Belrorex.Loft.Ingestion;

/// <summary>
/// HTTP request/response source for receiving messages over HTTP/HTTPS.
/// Supports HL7 (via HTTP POST) and FHIR (via HTTP POST).
/// Includes optional TLS and HTTP Basic authentication.
/// </summary>
public sealed class HttpListenerSource : IMessageSource, IAsyncDisposable, IHealthCheckable
{
    private readonly HttpListenerOptions _options;
    private readonly ILogger<HttpListenerSource> _logger;
    /// <summary>
    /// Buffers up to 10,000 messages between the request handlers (writers) and the
    /// StreamMessagesAsync reader; with FullMode Wait, a handler's write waits when the buffer is
    /// full instead of dropping the message.
    /// </summary>
    private readonly Channel<IngestedMessage> _channel;
    /// <summary>
    /// Counts free request slots, starting at MaxConcurrent. A request that finds no free slot is
    /// refused at once rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _rateLimiter;
    private WebApplication? _app;
    private CancellationTokenSource? _cts;

    /// <inheritdoc />
    public string SourceType => "http";

    /// <inheritdoc />
    public HttpListenerSource(
        HttpListenerOptions options,
        ILogger<HttpListenerSource> logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _channel = Channel.CreateBounded<IngestedMessage>(new BoundedChannelOptions(10_000)
        {
            FullMode = BoundedChannelFullMode.Wait
        });
        _rateLimiter = new SemaphoreSlim(_options.MaxConcurrent, _options.MaxConcurrent);
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<IngestedMessage> StreamMessagesAsync(
        [EnumeratorCancellation] CancellationToken ct)
    {
        // The host is built here, so nothing listens until the caller starts enumerating.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        StartListener(_cts.Token);

        await foreach (var msg in _channel.Reader.ReadAllAsync(ct))
        {
            yield return msg;
        }
    }

    /// <inheritdoc />
    public Task<bool> CheckHealthAsync(CancellationToken ct)
    {
        // ApplicationStarted is a token that is cancelled once the host has started, so a
        // cancelled token means "started". Health is true only after startup and while the linked
        // source has not been cancelled.
        return Task.FromResult(_app?.Lifetime.ApplicationStarted.IsCancellationRequested == true &&
                               _cts?.IsCancellationRequested == false);
    }

    private void StartListener(CancellationToken ct)
    {
        var builder = WebApplication.CreateSlimBuilder();

        builder.WebHost.UseUrls($"http://+:{_options.Port}");
        builder.Logging.ClearProviders();

        // When a certificate path is set, an HTTPS endpoint on the same port is configured through
        // Kestrel using the given password.
        if (_options.TlsCertificatePath is not null)
        {
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.ListenAnyIP(_options.Port, listenOptions =>
                {
                    listenOptions.UseHttps(_options.TlsCertificatePath, _options.TlsCertificatePassword);
                });
            });
        }

        _app = builder.Build();

        _app.MapPost("/ingest/hl7", async ctx => await HandleIngestAsync(ctx, "hl7"));
        _app.MapPost("/ingest/fhir", async ctx => await HandleIngestAsync(ctx, "fhir"));
        _app.MapPost("/ingest/raw", async ctx => await HandleIngestAsync(ctx, "auto"));

        // The run task is not awaited. The continuation fires only on a fault; it logs the fault
        // and completes the channel with the base exception, so ReadAllAsync throws it to the
        // consumer instead of waiting forever.
        _ = _app.RunAsync(null).ContinueWith(t =>
        {
            _logger.LogError(t.Exception, "HTTP listener failed on port {Port}", _options.Port);
            _channel.Writer.TryComplete(t.Exception?.GetBaseException());
        }, TaskContinuationOptions.OnlyOnFaulted);
        _logger.LogInformation("HTTP listener started on port {Port}", _options.Port);
    }

    private async Task HandleIngestAsync(HttpContext ctx, string expectedFormat)
    {
        // Auth check
        if (_options.Username is not null && !ValidateBasicAuth(ctx))
        {
            ctx.Response.StatusCode = 401;
            ctx.Response.Headers.WWWAuthenticate = "Basic";
            await ctx.Response.WriteAsync("Unauthorized");
            return;
        }

        // Rate limiting
        if (!await _rateLimiter.WaitAsync(TimeSpan.Zero))
        {
            ctx.Response.StatusCode = 429;
            await ctx.Response.WriteAsync("Too Many Requests");
            return;
        }

        // The slot is taken before this try, so the finally releases it on every later path,
        // including the empty-body return. The 401 and 429 paths return before taking a slot and
        // release nothing.
        try
        {
            using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();

            if (string.IsNullOrWhiteSpace(body))
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.WriteAsync("Empty request body");
                return;
            }

            // Only the raw route sniffs the format; the hl7 and fhir routes use their fixed label
            // whatever the body holds.
            var format = expectedFormat == "auto" ? DetectFormat(body, ctx.Request.ContentType) : expectedFormat;

            var msg = new IngestedMessage(
                InterfaceId: _options.InterfaceId,
                RawContent: body,
                SourceType: "http",
                FilePath: null,
                ReceivedAt: DateTimeOffset.UtcNow,
                Metadata: new Dictionary<string, string>
                {
                    ["format"] = format,
                    ["content_type"] = ctx.Request.ContentType ?? "unknown",
                    ["remote_ip"] = ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                    ["endpoint"] = ctx.Request.Path.Value ?? "/ingest/raw",
                });

            // The request holds its slot until this write completes. When the buffer is full, the
            // write waits, so a slow consumer turns into 429 responses for new requests.
            await _channel.Writer.WriteAsync(msg);

            ctx.Response.StatusCode = 200;
            await ctx.Response.WriteAsync("ACK");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing HTTP ingest request");
            ctx.Response.StatusCode = 500;
            await ctx.Response.WriteAsync("Internal Server Error");
        }
        finally
        {
            _rateLimiter.Release();
        }
    }

    /// <summary>
    /// Returns false, never throws: a missing header, a non-Basic scheme, bad Base64 or a missing
    /// colon all fail the check.
    /// </summary>
    private bool ValidateBasicAuth(HttpContext ctx)
    {
        var authHeader = ctx.Request.Headers.Authorization.ToString();
        if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            var encoded = authHeader.Substring("Basic ".Length);
            var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            // Splitting at most once keeps colons in the password. For example, "user:pa:ss" gives
            // "user" and "pa:ss".
            var parts = decoded.Split(':', 2);

            return parts.Length == 2 &&
                   parts[0] == _options.Username &&
                   parts[1] == _options.Password;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Content type is checked first, in the order hl7, fhir, json. For example,
    /// "application/fhir+json" matches fhir, and any other json type is also labelled fhir. Only
    /// without a match is the body sniffed.
    /// </summary>
    private static string DetectFormat(string body, string? contentType)
    {
        if (contentType?.Contains("hl7", StringComparison.OrdinalIgnoreCase) == true)
        {
            return "hl7";
        }
        if (contentType?.Contains("fhir", StringComparison.OrdinalIgnoreCase) == true)
        {
            return "fhir";
        }
        if (contentType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true)
        {
            return "fhir";
        }

        // Sniff body
        if (body.TrimStart().StartsWith("MSH|", StringComparison.Ordinal))
        {
            return "hl7";
        }
        if (body.TrimStart().StartsWith('{'))
        {
            return "fhir";
        }

        return "unknown";
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Cancels the linked source first, so health reports false, then disposes the host.
        // Completing the writer lets the reader's loop finish after draining any buffered
        // messages.
        if (_cts is not null)
        {
            await _cts.CancelAsync();
            _cts.Dispose();
            _cts = null;
        }

        if (_app is not null)
        {
            await _app.DisposeAsync();
            _app = null;
        }

        _channel.Writer.TryComplete();
        _rateLimiter.Dispose();
    }
}
