/*
 * Decides which tool names a client may use: a fixed free list always, plus paid tools unlocked
 * per capability key, or every paid tool for Pro and ProLifetime tiers.
 */
using Belrorex.Core.Common.Types;

namespace Belrorex.Bridge.Services.Mcp;

public sealed class McpToolAdvertiser : IMcpToolAdvertiser
{
    internal static readonly IReadOnlyList<string> FreeTools =
    [
        "generate_message",
        "validate_message",
        "explain_message",
        "explain_error",
        "lookup_code",
        "get_segment_spec",
        "deidentify_message",
        "manage_data_packages",
        "search_artifacts",
        "belrorex_status",
        "semantic_review",
        "clinical_check",
        "describe_tool"
    ];

    // Paid capabilities are explicit server entitlements, not client-declared feature flags.
    internal static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> CapabilityTools =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
        {
            ["post:pro"] = ["diff_messages", "analyze_vendor_pattern", "run_workflow", "send_message", "refine_hl7_segment"],
            ["loft:monitor"] = ["loft_status"],
            ["flock:pro"] = ["generate_population", "population_status"],
            ["conform:recurring"] = ["conform"]
        };

    /// <summary>
    /// Static fields initialize in text order, so this flattening needs CapabilityTools declared
    /// above it.
    /// </summary>
    internal static readonly IReadOnlyList<string> ProTools =
        CapabilityTools.Values
            .SelectMany(tools => tools)
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Keys absent from CapabilityTools are ignored. Example: {"loft:monitor"} yields the 13 free
    /// tools plus loft_status, 14 in all.
    /// </summary>
    public IReadOnlyList<string> GetEntitledTools(IReadOnlySet<string> capabilities)
    {
        return FreeTools
            .Concat(
                CapabilityTools
                    .Where(entry => capabilities.Contains(entry.Key))
                    .SelectMany(entry => entry.Value))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    public IReadOnlyList<string> GetEntitledTools(SubscriptionTier tier)
    {
        // Other tiers get the shared FreeTools list itself; Pro tiers get the 13 free plus all 9
        // paid tools, 22 in all, without deduplication.
        if (tier is not (SubscriptionTier.Pro or SubscriptionTier.ProLifetime))
        {
            return FreeTools;
        }

        return FreeTools
            .Concat(CapabilityTools.Values.SelectMany(tools => tools))
            .ToList();
    }
}
