using Belrorex.Core.Domain.Validation;

namespace Belrorex.Loft.Evidence;

/// <summary>
/// Maps validation findings to defensible catch categories for clinical narrative.
/// </summary>
public interface ICatchCategorizer
{
    /// <summary>
    /// Maps one validation result and its message type to a single catch category.
    /// </summary>
    CatchCategory Categorize(ValidationResult validation, string messageType);
}
