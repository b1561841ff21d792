using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;

namespace Belrorex.Loft.Identity;

/// <summary>
/// Resolves patient identities with an IHE PIXm query
/// (<c>GET {endpoint}/Patient/$ihe-pix?sourceIdentifier={authority}|{id}</c>).
/// A 200 answer means the MPI knows the identifier; 404 (patient unknown) and 400 (authority
/// unknown) mean it does not; anything else, a timeout or a network failure means the MPI could
/// not answer. After <see cref="FailureThreshold"/> such failures in a row the endpoint's circuit
/// opens for <see cref="OpenDuration"/>, during which lookups answer Unavailable without a call.
/// </summary>
public sealed class PixIdentityResolver : IIdentityResolver
{
    /// <summary>Consecutive failures that open an endpoint's circuit.</summary>
    public const int FailureThreshold = 3;

    /// <summary>How long an open circuit skips calls before one is tried again.</summary>
    public static readonly TimeSpan OpenDuration = TimeSpan.FromMinutes(1);

    private readonly HttpClient _httpClient;
    private readonly ConcurrentDictionary<string, CircuitState> _circuits = new(StringComparer.OrdinalIgnoreCase);

    public PixIdentityResolver(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient();
    }

    public async Task<IdentityResolution> ResolveAsync(
        PatientIdentity identity,
        string mpiEndpoint,
        TimeSpan readTimeout,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var circuit = _circuits.GetOrAdd(mpiEndpoint, _ => new CircuitState());
        lock (circuit)
        {
            if (circuit.OpenUntil is { } until && DateTime.UtcNow < until)
            {
                return new IdentityResolution(IdentityResolutionOutcome.Unavailable,
                    $"MPI circuit open until {until:O}");
            }
        }

        var url = $"{mpiEndpoint.TrimEnd('/')}/Patient/$ihe-pix?sourceIdentifier="
                  + Uri.EscapeDataString($"{identity.Cx4Authority}|{identity.Id}");

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (readTimeout > TimeSpan.Zero)
            timeout.CancelAfter(readTimeout);

        try
        {
            using var response = await _httpClient.GetAsync(url, timeout.Token);
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    Succeeded(circuit);
                    var body = await response.Content.ReadAsStringAsync(timeout.Token);
                    return new IdentityResolution(IdentityResolutionOutcome.Resolved,
                        $"MPI cross-references {CountTargets(body)} identifier(s)");
                case HttpStatusCode.NotFound:
                    Succeeded(circuit);
                    return new IdentityResolution(IdentityResolutionOutcome.Unknown,
                        "MPI answered: patient identifier not found");
                case HttpStatusCode.BadRequest:
                    Succeeded(circuit);
                    return new IdentityResolution(IdentityResolutionOutcome.Unknown,
                        "MPI answered: assigning authority not recognized");
                default:
                    return Failed(circuit, $"MPI answered HTTP {(int)response.StatusCode}");
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Failed(circuit, $"MPI did not answer within {readTimeout.TotalMilliseconds:F0} ms");
        }
        catch (HttpRequestException ex)
        {
            return Failed(circuit, $"MPI unreachable: {ex.Message}");
        }
    }

    /// <summary>Counts the <c>targetIdentifier</c> parameters of a PIXm Parameters answer.</summary>
    private static int CountTargets(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("parameter", out var parameters) || parameters.ValueKind != JsonValueKind.Array)
                return 0;
            return parameters.EnumerateArray().Count(p =>
                p.TryGetProperty("name", out var name) && name.GetString() == "targetIdentifier");
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    private static void Succeeded(CircuitState circuit)
    {
        lock (circuit)
        {
            circuit.ConsecutiveFailures = 0;
            circuit.OpenUntil = null;
        }
    }

    private static IdentityResolution Failed(CircuitState circuit, string detail)
    {
        bool opened;
        lock (circuit)
        {
            circuit.ConsecutiveFailures++;
            // Opens on the failure that reaches the threshold, and again on a failed retry after
            // an open period; only those lookups report CircuitOpened.
            opened = circuit.ConsecutiveFailures >= FailureThreshold;
            if (opened)
            {
                circuit.OpenUntil = DateTime.UtcNow + OpenDuration;
            }
        }

        return new IdentityResolution(IdentityResolutionOutcome.Unavailable, detail, opened);
    }

    private sealed class CircuitState
    {
        public int ConsecutiveFailures { get; set; }
        public DateTime? OpenUntil { get; set; }
    }
}
