using System.Text;
using Belrorex.Core.Application.Services.Intelligence.Agent;
using Belrorex.Bridge.Agent;
using Belrorex.Bridge.Contracts;
using Belrorex.Bridge.Endpoints;

namespace Belrorex.Bridge.Services.UsageMetering;

/// <summary>
/// Assembles the agent's context-injection block from a focused artifact plus
/// the user's structured <see cref="ChatContext"/>, hard-capped at
/// <see cref="BudgetChars"/>. The focused artifact comes first, followed by the
/// chat context.
/// </summary>
public static class AgentContextBlock
{
    /// <summary>Hard ceiling on the assembled context block, in characters.</summary>
    public const int BudgetChars = 8_000;

    private const string ContextHeader =
        "# CONTEXT (what's on the user's screen — act on it; do not ask them to paste it)";

    /// <summary>Assembles the budgeted block from an already-bound focused artifact.</summary>
    public static string Build(AgentFocusedArtifact? artifact, ChatContext? context)
        => Build(artifact, context, BudgetChars);

    /// <summary>Assembles the budgeted block from an already-bound focused artifact, using an explicit budget.</summary>
    public static string Build(AgentFocusedArtifact? artifact, ChatContext? context, int budgetChars)
    {
        var hasArtifactText = !string.IsNullOrWhiteSpace(artifact?.Message);
        var contextText = AiChatEndpoints.BuildContextBlock(context).Trim();

        // Nothing to inject → nothing injected (the prompt stays as-typed).
        if (!hasArtifactText && contextText.Length == 0) return string.Empty;

        var sb = new StringBuilder();
        sb.AppendLine(ContextHeader);
        sb.AppendLine();

        // 1) Focused artifact — injected first, middle-truncated so that a
        //    share of the budget is left for the context below.
        if (hasArtifactText)
        {
            var surface = string.IsNullOrWhiteSpace(artifact!.Surface) ? string.Empty : $" ({artifact.Surface})";
            sb.Append("## Focused message").AppendLine(surface);
            // Reserve space for the context portion so artifact can't starve it.
            var reserved = Math.Min(contextText.Length, budgetChars / 4);
            var artifactBudget = Math.Max(0, budgetChars - sb.Length - reserved);
            sb.AppendLine(TruncateMiddle(artifact.Message!.Trim(), artifactBudget));
            sb.AppendLine();
        }

        // 2) Chat context — fills whatever remains, tail-truncated.
        if (contextText.Length > 0)
        {
            var remaining = Math.Max(0, budgetChars - sb.Length);
            sb.Append(TruncateTail(contextText, remaining));
        }

        var block = sb.ToString().TrimEnd();
        // Final ceiling guard (truncated chunks may add a newline).
        if (block.Length >= budgetChars) block = block[..(budgetChars - 1)];
        return block + "\n";
    }

    /// <summary>
    /// Middle-truncation: keeps the head and tail of an over-long string and
    /// marks the elision.
    /// </summary>
    internal static string TruncateMiddle(string text, int maxChars)
    {
        if (maxChars <= 0) return string.Empty;
        if (text.Length <= maxChars) return text;
        const string marker = "\n…[";
        var head = (maxChars - 32) / 2;
        if (head <= 0) return text[..Math.Min(maxChars, text.Length)];
        var omitted = text.Length - (head * 2);
        return text[..head] + marker + omitted + " chars omitted]…\n" + text[^head..];
    }

    /// <summary>Tail-truncation for the lower-priority context block.</summary>
    private static string TruncateTail(string text, int maxChars)
    {
        if (maxChars <= 0) return string.Empty;
        if (text.Length <= maxChars) return text;
        var cut = Math.Max(0, maxChars - 20);
        return text[..cut] + "\n…[truncated]…\n";
    }
}
