using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Belrorex.Loft.Commissioning.Health;

/// <summary>
/// Production <see cref="IFhirProbeTransport"/> over an injected <see cref="HttpClient"/>.
/// One GET per probe, bounded by the commissioned request timeout layered over whatever
/// the client itself carries — a shared client must never let one commission's probe
/// outlive the timeout its agreement commissioned. A timeout is reported as a failed
/// probe, not drift: a transport that cannot tell held from drifted must not claim to
/// have observed either.
/// </summary>
public sealed class HttpFhirProbeTransport : IFhirProbeTransport
{
    /// <summary>
    /// Admission ceiling for a health-probe response body; a partner stream past it is
    /// refused rather than buffered. The ceiling is enforced BEFORE the content is copied
    /// into managed memory: Content-Length when the partner sends one, otherwise a
    /// byte-counting buffer that abandons the read the moment the budget is exceeded.
    /// </summary>
    public const int MaximumResponseBytes = 4 * 1024 * 1024;

    private readonly HttpClient _client;

    public HttpFhirProbeTransport(HttpClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    public async Task<FhirProbeResponse> GetAsync(FhirProbeRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var url = Combine(request.BaseUrl, request.RelativePath);
        var stopwatch = Stopwatch.StartNew();
        // Stays 0 until response headers arrive. ResponseBodyUnavailable reads 0 as no answer at
        // all, and anything else as an answered probe with an unusable body.
        var statusCode = 0;

        // Linked so that either the caller's token or the commissioned timeout stops the send and
        // every body read. A longer HttpClient.Timeout cannot stretch the probe past
        // request.Timeout.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(request.Timeout);

        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Get, url);
            message.Headers.TryAddWithoutValidation("Accept", "application/fhir+json");
            if (!string.IsNullOrEmpty(request.Authorization))
            {
                message.Headers.TryAddWithoutValidation("Authorization", request.Authorization);
            }

            // ResponseHeadersRead returns as soon as headers land and leaves the body unread, so
            // the size ceiling below governs it instead of the client's own buffering.
            using var response = await _client.SendAsync(
                    message,
                    HttpCompletionOption.ResponseHeadersRead,
                    budget.Token)
                .ConfigureAwait(false);
            statusCode = (int)response.StatusCode;

            // A declared length past the ceiling is refused before a single byte is
            // copied; an undeclared one is counted as it streams in below.
            if (response.Content.Headers.ContentLength > MaximumResponseBytes)
            {
                return ResponseBodyUnavailable("The response body exceeded the probe's 4 MiB admission limit.", statusCode, stopwatch);
            }

            // Read with a count-aware loop rather than ReadAsByteArrayAsync: a partner who
            // omits Content-Length but streams a multi-gigabyte body would otherwise force
            // the whole thing into memory before the limit is ever checked.
            await using var stream = await response.Content.ReadAsStreamAsync(budget.Token).ConfigureAwait(false);
            using var content = new MemoryStream();
            var buffer = new byte[8192];
            while (true)
            {
                // Asks for at most one byte past the ceiling so an oversized body is caught rather
                // than cut off cleanly. With 4,194,300 bytes held, 5 are requested and a read of 5
                // refuses the body. A body of exactly 4 MiB ends on a zero-byte read and is
                // admitted.
                var wanted = Math.Min(buffer.Length, MaximumResponseBytes - (int)content.Length + 1);
                var read = await stream.ReadAsync(buffer.AsMemory(0, wanted), budget.Token).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                if (content.Length + read > MaximumResponseBytes)
                {
                    return ResponseBodyUnavailable("The response body exceeded the probe's 4 MiB admission limit.", statusCode, stopwatch);
                }

                content.Write(buffer, 0, read);
            }

            // GetBuffer avoids a copy but may be longer than the data, hence the explicit length.
            using var admitted = new ByteArrayContent(content.GetBuffer(), 0, (int)content.Length);
            // Carrying the partner's Content-Type lets the string decode honour its declared
            // charset.
            admitted.Headers.ContentType = response.Content.Headers.ContentType;
            var body = await admitted.ReadAsStringAsync(budget.Token).ConfigureAwait(false);

            stopwatch.Stop();
            // Succeeded means a body was read in full, not that the status was 2xx; a 404 or 500
            // reply is returned for the caller to judge.
            return new FhirProbeResponse(
                Succeeded: true,
                StatusCode: (int)response.StatusCode,
                Body: body,
                Elapsed: stopwatch.Elapsed);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The budget fired, not the caller's token — that is the probe timeout.
            stopwatch.Stop();
            // A timeout during the body read keeps the status captured earlier, so it is reported
            // as an answered probe with no body. Cancellation of the caller's own token is not
            // caught here and propagates.
            return ResponseBodyUnavailable("The probe exceeded its commissioned request timeout.", statusCode, stopwatch);
        }
        catch (Exception exception) when (
            exception is HttpRequestException
            or IOException
            or InvalidOperationException)
        {
            // A refused connection or a body that could not be read in full is a response
            // that never arrived — not evidence of wrong configuration.
            return ResponseBodyUnavailable("The probe could not read a complete admitted response.", statusCode, stopwatch);
        }

        static FhirProbeResponse ResponseBodyUnavailable(string reason, int statusCode, Stopwatch stopwatch) =>
            new(
                Succeeded: statusCode != 0,
                StatusCode: statusCode,
                Body: null,
                Elapsed: stopwatch.Elapsed,
                FailureReason: reason)
            {
                BodyUnavailable = statusCode != 0,
            };
    }

    /// <summary>
    /// Exactly one slash joins the parts, however many the base ends with or the path starts with:
    /// "base//" and "/metadata" give "base/metadata".
    /// </summary>
    internal static string Combine(string baseUrl, string relativePath) =>
        baseUrl.TrimEnd('/') + "/" + relativePath.TrimStart('/');
}
