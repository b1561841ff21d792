using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Agent;
using Belrorex.Core.Application.Services.Intelligence.Agent.Runs;
using Belrorex.Core.Domain.Intelligence;
using Belrorex.Tests.Bridge;
using Xunit;

namespace Belrorex.Tests.Ai;

public class AgentLoopTests
{
    [Fact]
    public async Task A_failing_tool_goes_back_to_the_model_as_its_result_and_the_run_completes()
    {
        // First answer: a tool call; once a tool result is in the conversation: a final answer.
        using var provider = new FakeProvider(body =>
            body["messages"]!.AsArray().Any(m => (string?)m!["role"] == "tool") ? Answer("Done.") : ToolCall("loft_triage"));
        var loop = new AgentLoopService(provider.Resolver, [new FailingExecutor()]);

        var result = await loop.RunAsync(AgentProduct.Loft, "triage the last day", new AgentRunOptions());

        Assert.True(result.IsSuccess);
        Assert.Equal(AgentRunStatus.Completed, result.Value.Status);
        Assert.Equal("Done.", result.Value.FinalAnswer);
        var turn = Assert.Single(result.Value.Steps[0].ToolTurns);
        Assert.Equal(AgentToolExecutionStatus.Failed, turn.ExecutionStatus);
        var toolMessage = provider.Requests[1]["messages"]!.AsArray().Single(m => (string?)m!["role"] == "tool")!;
        Assert.Equal("Error: store offline", (string?)toolMessage["content"]);
    }

    [Fact]
    public async Task A_model_that_keeps_calling_tools_stops_at_the_step_limit()
    {
        using var provider = new FakeProvider(_ => ToolCall("loft_triage"));
        var loop = new AgentLoopService(provider.Resolver, [new FailingExecutor()], maxSteps: 2);

        var result = await loop.RunAsync(AgentProduct.Loft, "triage", new AgentRunOptions());

        Assert.Equal(AgentRunStatus.MaxStepsReached, result.Value.Status);
        Assert.Equal(2, result.Value.Steps.Count);
        Assert.Equal(2, provider.Requests.Count);
    }

    private static JsonObject Answer(string text) => Completion(new JsonObject { ["role"] = "assistant", ["content"] = text });

    private static JsonObject ToolCall(string tool) => Completion(new JsonObject
    {
        ["role"] = "assistant",
        ["content"] = null,
        ["tool_calls"] = new JsonArray(new JsonObject
        {
            ["id"] = "call_1",
            ["type"] = "function",
            ["function"] = new JsonObject { ["name"] = tool, ["arguments"] = "{}" },
        }),
    });

    private static JsonObject Completion(JsonObject message) => new()
    {
        ["model"] = "fake",
        ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message }),
        ["usage"] = new JsonObject { ["total_tokens"] = 3 },
    };

    private sealed class FailingExecutor : IAgentToolExecutor
    {
        public AgentProduct Product => AgentProduct.Loft;

        public Task<Result<string>> ExecuteAsync(ToolTurn call, CancellationToken cancellationToken = default) =>
            Task.FromResult(Result<string>.Failure("store offline"));

        public Task<AgentToolVerificationReceipt?> VerifyArtifactAsync(ToolTurn executedCall, string? validationMode = null, CancellationToken cancellationToken = default) =>
            Task.FromResult<AgentToolVerificationReceipt?>(null);
    }

    /// <summary>A chat-completions endpoint on 127.0.0.1 that answers each request with <c>answer(body)</c>.</summary>
    internal sealed class FakeProvider : IAIProviderResolver, IDisposable
    {
        private readonly HttpListener _listener = new();

        public FakeProvider(Func<JsonObject, JsonObject> answer)
        {
            Endpoint = $"http://127.0.0.1:{Loopback.FreePort()}";
            _listener.Prefixes.Add(Endpoint + "/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    using var reader = new StreamReader(context.Request.InputStream);
                    var body = JsonNode.Parse(await reader.ReadToEndAsync())!.AsObject();
                    lock (Requests) Requests.Add(body);
                    var bytes = Encoding.UTF8.GetBytes(answer(body).ToJsonString());
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });
        }

        public string Endpoint { get; }

        public List<JsonObject> Requests { get; } = [];

        public IAIProviderResolver Resolver => this;

        public Task<Result<IAIProviderClient>> CreateProviderAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(Result<IAIProviderClient>.Success(new OpenAiCompatibleProviderClient(
                "fake", new AIProviderSettings { Endpoint = Endpoint, TimeoutSeconds = 10 }, new HttpClient())));

        public void Dispose() => _listener.Close();
    }
}
