using System.Text.Json;

namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>The shared <c>semantic_review</c> agent tool, used by every product's executor.</summary>
public interface ISemanticReviewToolHandler
{
    /// <summary>Runs the review with the tool call's arguments and returns the text for the model.</summary>
    Task<Result<string>> ExecuteAsync(JsonElement args, CancellationToken cancellationToken = default);
}
