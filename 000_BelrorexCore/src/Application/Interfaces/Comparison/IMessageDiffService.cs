using Belrorex.Core.Domain.Comparison.Entities;

namespace Belrorex.Core.Application.Interfaces.Comparison;

/// <summary>Compares two messages field by field.</summary>
public interface IMessageDiffService
{
    /// <summary>
    /// The differences between <paramref name="left"/> and <paramref name="right"/>; a failure when
    /// either cannot be read or the standard cannot be compared.
    /// </summary>
    Task<Result<MessageDiff>> CompareMessagesAsync(string left, string right, DiffContext context);
}
