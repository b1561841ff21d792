namespace Belrorex.Bridge.Middleware;

/// <summary>
/// Reads or creates an <c>X-Correlation-ID</c> request header, stores it in
/// <see cref="HttpContext.Items"/> under <see cref="ItemKey"/>, and echoes it
/// back on the response.  Requests that already carry a value keep their
/// value unchanged.
/// </summary>
public class CorrelationIdMiddleware
{
    private readonly RequestDelegate _next;

    /// <summary>HTTP header name that carries the correlation ID.</summary>
    public const string HeaderName = "X-Correlation-ID";

    /// <summary>Key used to store the resolved value in <see cref="HttpContext.Items"/>.</summary>
    public const string ItemKey = "CorrelationId";

    public CorrelationIdMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Only the first header value is kept; "N" yields 32 hex digits with no hyphens.
        var correlationId = context.Request.Headers[HeaderName].FirstOrDefault()
                            ?? Guid.NewGuid().ToString("N");

        context.Items[ItemKey] = correlationId;

        // Registered before calling the next component because headers become read-only once the
        // response starts; this runs just before that happens.
        context.Response.OnStarting(() =>
        {
            context.Response.Headers[HeaderName] = correlationId;
            return Task.CompletedTask;
        });

        await _next(context);
    }
}
