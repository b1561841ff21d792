/*
 * Holds the tool-usage telemetry vocabularies: the kind and outcome strings, ordinal sets of each
 * for membership checks, and length limits for tool names and session ids.
 */
namespace Belrorex.Bridge.Services.UsageMetering;

/// <summary>
/// Shared vocabularies + caps for tool-usage telemetry.
/// </summary>
public static class ToolUsageVocab
{
    public const string KindCall = "call";
    public const string KindDescribe = "describe";
    public const string OutcomeSuccess = "success";
    public const string OutcomeArgError = "arg_error";
    public const string OutcomeError = "error";

    /// <summary>
    /// Ordinal comparison makes membership checks case-sensitive, so "Call" is not accepted.
    /// </summary>
    public static readonly IReadOnlySet<string> Kinds =
        new HashSet<string>(StringComparer.Ordinal) { KindCall, KindDescribe };
    public static readonly IReadOnlySet<string> Outcomes =
        new HashSet<string>(StringComparer.Ordinal) { OutcomeSuccess, OutcomeArgError, OutcomeError };

    public const int MaxToolNameLength = 128;
    public const int MaxSessionIdLength = 128;
}
