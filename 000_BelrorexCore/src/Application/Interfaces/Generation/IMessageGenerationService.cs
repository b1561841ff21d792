using Belrorex.Core.Generation;

namespace Belrorex.Core.Application.Interfaces.Generation;

/// <summary>Generates synthetic healthcare messages.</summary>
public interface IMessageGenerationService
{
    /// <summary>
    /// Generates <paramref name="count"/> messages of <paramref name="messageType"/> (e.g.
    /// <c>ADT^A01</c>) in <paramref name="standard"/> (e.g. <c>hl7</c>). A failure names an
    /// unknown standard or message type or a count out of range.
    /// </summary>
    Task<Result<IReadOnlyList<string>>> GenerateSyntheticDataAsync(
        string standard, string messageType, int count, GenerationOptions options);
}
