namespace Belrorex.Core.Domain.Intelligence;

/// <summary>
/// The stored result of one capability test of a provider: its grade, what each canary showed and
/// the endpoint and model it was run against (a change of either makes the record stale).
/// </summary>
public sealed record CapabilityProbeRecord
{
    public required ProbeGrade Grade { get; init; }
    public required DateTimeOffset ProbedAt { get; init; }
    public required string Endpoint { get; init; }
    public required string Model { get; init; }

    /// <summary>The plain chat canary was answered.</summary>
    public bool ChatCompletion { get; init; }

    /// <summary>The JSON canary was answered with a JSON object.</summary>
    public bool StructuredOutput { get; init; }

    /// <summary>The tool canary was answered with a native tool call.</summary>
    public bool NativeToolCalling { get; init; }

    /// <summary>Multi-step canary rounds answered with the expected tool call.</summary>
    public int MultiStepCanaryPasses { get; init; }

    /// <summary>Multi-step canary rounds run, all of which must pass.</summary>
    public int MultiStepCanaryRequired { get; init; }

    /// <summary>Time until the chat canary's answer, in milliseconds.</summary>
    public double? TimeToFirstTokenMilliseconds { get; init; }

    /// <summary>Tokens of the chat canary per second of its answer time.</summary>
    public double? TokensPerSecond { get; init; }

    /// <summary>How long a record stays fresh after <see cref="ProbedAt"/>.</summary>
    public static TimeSpan FreshFor { get; } = TimeSpan.FromDays(7);

    /// <summary>True when the record is older than <see cref="FreshFor"/> or was taken against another endpoint or model.</summary>
    public bool IsStaleFor(AIProviderSettings settings, DateTimeOffset now) =>
        now - ProbedAt > FreshFor ||
        !string.Equals(Endpoint, settings.Endpoint ?? string.Empty, StringComparison.OrdinalIgnoreCase) ||
        !string.Equals(Model, settings.Model ?? string.Empty, StringComparison.Ordinal);
}
