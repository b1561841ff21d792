using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Agent;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Services.Intelligence;

/// <summary>
/// Function calling over the chat-completions API: the tools go in <c>"tools"</c>, each earlier step
/// becomes an assistant message with its <c>tool_calls</c> followed by one <c>"tool"</c> message per result.
/// </summary>
public sealed partial class OpenAiCompatibleProviderClient : IToolCallingAIProvider
{
    /// <inheritdoc />
    public async Task<Result<ToolCallingResult>> AnalyzeWithToolsAsync(
        AnalysisRequest request,
        IReadOnlyList<AgentToolDescriptor> tools,
        IReadOnlyList<AgentStep> priorSteps,
        CancellationToken cancellationToken = default)
    {
        var completed = await CompleteAsync(ToolBody(request, tools, priorSteps), cancellationToken).ConfigureAwait(false);
        if (completed.IsFailure)
            return Result<ToolCallingResult>.Failure(completed.Error);

        try
        {
            var root = completed.Value;
            var answer = root?["choices"] is JsonArray { Count: > 0 } choices ? choices[0]?["message"] : null;
            if (answer is null)
                return Result<ToolCallingResult>.Failure(NoMessage());

            var calls = new List<ToolTurn>();
            if (answer["tool_calls"] is JsonArray toolCalls)
            {
                foreach (var call in toolCalls)
                {
                    var function = call?["function"];
                    var name = function?["name"]?.GetValue<string>();
                    if (string.IsNullOrWhiteSpace(name))
                        continue;
                    calls.Add(new ToolTurn
                    {
                        CallId = call?["id"]?.GetValue<string>() ?? $"call_{calls.Count + 1}",
                        ToolName = name,
                        ArgumentsJson = function?["arguments"] is { } arguments && arguments.GetValueKind() == JsonValueKind.String
                            ? arguments.GetValue<string>()
                            : function?["arguments"]?.ToJsonString(),
                    });
                }
            }

            return Result<ToolCallingResult>.Success(new ToolCallingResult
            {
                Text = answer["content"] is { } content && content.GetValueKind() == JsonValueKind.String
                    ? content.GetValue<string>()
                    : string.Empty,
                ToolCalls = calls,
                TokensUsed = TotalTokens(root?["usage"]),
            });
        }
        catch (InvalidOperationException ex)
        {
            return Result<ToolCallingResult>.Failure(InvalidJson(ex));
        }
    }

    private StringContent ToolBody(AnalysisRequest request, IReadOnlyList<AgentToolDescriptor> tools, IReadOnlyList<AgentStep> priorSteps)
    {
        var messages = RequestMessages(request);

        foreach (var step in priorSteps)
        {
            var assistant = new JsonObject { ["role"] = "assistant", ["content"] = step.Message.Content };
            if (step.ToolTurns.Count > 0)
            {
                assistant["tool_calls"] = new JsonArray(step.ToolTurns.Select(turn => (JsonNode)new JsonObject
                {
                    ["id"] = turn.CallId,
                    ["type"] = "function",
                    ["function"] = new JsonObject
                    {
                        ["name"] = turn.ToolName,
                        ["arguments"] = string.IsNullOrWhiteSpace(turn.ArgumentsJson) ? "{}" : turn.ArgumentsJson,
                    },
                }).ToArray());
            }
            messages.Add(assistant);
            foreach (var turn in step.ToolTurns)
                messages.Add(new JsonObject { ["role"] = "tool", ["tool_call_id"] = turn.CallId, ["content"] = turn.Result ?? string.Empty });
        }

        var body = RequestBody(messages, request, stream: false);
        if (tools.Count > 0)
            body["tools"] = new JsonArray(tools.Select(tool => (JsonNode)new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = tool.Name,
                    ["description"] = tool.Description,
                    ["parameters"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject(tool.Parameters.Select(parameter =>
                            KeyValuePair.Create(parameter.Name, (JsonNode?)ParameterSchema(parameter)))),
                    },
                },
            }).ToArray());

        return new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
    }

    private static JsonObject ParameterSchema(AgentToolParameter parameter)
    {
        var schema = new JsonObject { ["type"] = parameter.Type, ["description"] = parameter.Description };
        if (parameter.Type == "array")
            schema["items"] = new JsonObject { ["type"] = "string" };
        return schema;
    }
}
