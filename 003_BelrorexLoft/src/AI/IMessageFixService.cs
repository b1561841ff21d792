using Belrorex.Core;
using Belrorex.Core.Domain.Validation;

namespace Belrorex.Loft.AI;

/// <summary>Proposes field-level fixes for a message that failed validation.</summary>
public interface IMessageFixService
{
    /// <summary>
    /// The fixes the validation issues themselves prove (an expected value next to an actual one),
    /// plus, when an AI provider is available, the further fixes it proposes.
    /// </summary>
    Task<Result<IReadOnlyList<FieldFix>>> SuggestFieldFixesAsync(
        string messageContent,
        IReadOnlyList<ValidationIssue> errors,
        CancellationToken cancellationToken = default);
}
