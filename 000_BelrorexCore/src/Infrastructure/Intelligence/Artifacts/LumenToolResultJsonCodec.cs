using System.Text.Json;
using System.Text.Json.Serialization;
using Belrorex.Core.Application.Services.Intelligence.Artifacts;

namespace Belrorex.Core.Infrastructure.Intelligence.Artifacts;

/// <summary>
/// The JSON form of <see cref="LumenToolResult"/> that tool calls hand back to the agent and that
/// verification decodes again: camelCase names, enums as their names, nulls left out.
/// </summary>
public sealed class LumenToolResultJsonCodec
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Serializes a result.</summary>
    public Result<string> Serialize(LumenToolResult result)
    {
        if (result is null)
            return Result<string>.Failure(Error.Validation("No tool result to serialize."));
        return Result<string>.Success(JsonSerializer.Serialize(result, Options));
    }

    /// <summary>Decodes a result; fails on empty or malformed text or a result without verification.</summary>
    public Result<LumenToolResult> Deserialize(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Result<LumenToolResult>.Failure(Error.Validation("The tool result is empty."));
        try
        {
            var result = JsonSerializer.Deserialize<LumenToolResult>(json, Options);
            if (result?.Verification is null)
                return Result<LumenToolResult>.Failure(Error.Validation("The tool result has no verification."));
            return Result<LumenToolResult>.Success(result);
        }
        catch (JsonException ex)
        {
            return Result<LumenToolResult>.Failure(Error.Validation($"The tool result is not valid JSON: {ex.Message}"));
        }
    }
}
