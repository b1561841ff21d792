using System.Globalization;
using System.Text;
using System.Text.Json;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Interfaces.Semantic;

namespace Belrorex.Core.Application.Services.Intelligence.Agent;

/// <summary>
/// The shared <c>semantic_review</c> agent tool: runs the clinical-sense checks over the message in
/// the <c>message</c> argument and lists the advisory findings, most severe first.
/// </summary>
public sealed class SemanticReviewToolHandler : ISemanticReviewToolHandler
{
    private const int MaxResultChars = 6000;

    private readonly ISemanticCheckRunner _checks;

    public SemanticReviewToolHandler(ISemanticCheckRunner checks) => _checks = checks;

    /// <inheritdoc />
    public Task<Result<string>> ExecuteAsync(JsonElement args, CancellationToken cancellationToken = default)
    {
        var message = AgentToolArgs.GetString(args, "message");
        if (message is null)
            return Task.FromResult(Result<string>.Success("Provide the HL7 message to review in the 'message' argument."));

        var findings = _checks.Run(message.Replace("\r\n", "\r").Replace('\n', '\r'))
            .OrderBy(f => f.Severity)
            .ThenByDescending(f => f.Confidence)
            .ToList();
        if (findings.Count == 0)
            return Task.FromResult(Result<string>.Success("Semantic review found nothing clinically implausible in the message."));

        var text = new StringBuilder($"Semantic review: {findings.Count} advisory finding(s)\n");
        foreach (var finding in findings)
        {
            text.Append(CultureInfo.InvariantCulture, $"- [{finding.Severity}] {finding.FaultClass}: {finding.Finding}");
            if (finding.EvidenceFields.Count > 0)
                text.Append($" (fields {string.Join(", ", finding.EvidenceFields)})");
            text.Append(CultureInfo.InvariantCulture, $", confidence {finding.Confidence:0.##}\n");
        }
        return Task.FromResult(Result<string>.Success(AgentToolArgs.Truncate(text.ToString(), MaxResultChars)));
    }
}
