using Belrorex.Core.Domain.Validation;

namespace Belrorex.Core.Application.Interfaces.Semantic;

/// <summary>
/// Runs the known-code clinical checks over a message and returns its advisory findings.
/// </summary>
public interface ISemanticCheckRunner
{
    /// <summary>The findings for <paramref name="message"/>; empty when nothing looks wrong.</summary>
    IReadOnlyList<SemanticFinding> Run(string message);
}
