using System.Text.Json.Nodes;
using Belrorex.Core.Application.Services.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Agent;
using Belrorex.Core.Application.Services.Intelligence.Capabilities;
using Belrorex.Core.Application.Services.Intelligence.Topology;
using Belrorex.Core.Common.Types;
using Belrorex.Core.Domain.Intelligence;
using Belrorex.Loft.Agent;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Belrorex.Tests.Ai;

public class AiTopologyAndProbeTests
{
    [Fact]
    public async Task A_public_provider_beyond_the_egress_ceiling_is_refused_and_a_private_one_admitted()
    {
        var refused = await VerdictFor("http://203.0.113.10:8089");
        var admitted = await VerdictFor("http://10.0.0.5:8089");

        Assert.False(refused.Admitted);
        Assert.Equal(LumenAdmissionBand.Refused, refused.Band);
        Assert.Contains(refused.Reasons, reason => reason.Code.Value == "AI_EGRESS_NOT_ALLOWED");
        Assert.True(admitted.Admitted);
        Assert.Equal(LumenAdmissionBand.Cooperative, admitted.Band);
        Assert.Empty(admitted.Reasons);
    }

    [Fact]
    public async Task The_probe_grades_a_provider_that_calls_tools_natively_and_the_verdict_reads_the_stored_record()
    {
        // Answers a tool request with a call of the first tool, echoing the JSON the prompt names.
        using var provider = new AgentLoopTests.FakeProvider(body =>
        {
            var prompt = (string)body["messages"]!.AsArray().Last()!["content"]!;
            if (body["tools"] is null)
                return Completion(new JsonObject { ["role"] = "assistant", ["content"] = "READY" });
            var arguments = prompt[prompt.IndexOf('{')..(prompt.LastIndexOf('}') + 1)];
            return Completion(new JsonObject
            {
                ["role"] = "assistant",
                ["tool_calls"] = new JsonArray(new JsonObject
                {
                    ["id"] = "c1",
                    ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = (string)body["tools"]![0]!["function"]!["name"]!, ["arguments"] = arguments },
                }),
            });
        });
        var configuration = Configuration(provider.Endpoint);

        var outcome = await new CapabilityProber(configuration).ProbeAsync("own");

        Assert.True(outcome.IsSuccess);
        Assert.Equal(ProbeGrade.Native, outcome.Value.Record.Grade);
        Assert.Equal(CapabilityProber.MultiStepRounds, outcome.Value.Record.MultiStepCanaryPasses);
        Assert.False(outcome.Value.Record.StructuredOutput);
        var verdict = AgentCapability.Evaluate((await configuration.LoadConfigurationAsync()).Value);
        Assert.True(verdict.Capable);
        Assert.False(verdict.ProbeRequired);
        Assert.Equal(ProbeGrade.Native, verdict.ProbeGrade);
    }

    private static async Task<LumenTopologyVerdict> VerdictFor(string endpoint)
    {
        var configuration = Configuration(endpoint);
        await configuration.SaveCapabilityProbeAsync("own", new CapabilityProbeRecord
        {
            Grade = ProbeGrade.Native,
            ProbedAt = DateTimeOffset.UtcNow,
            Endpoint = endpoint,
            Model = "m",
            ChatCompletion = true,
            StructuredOutput = true,
            NativeToolCalling = true,
        });
        var service = new LumenTopologyAdmissionService(
            new LumenCapabilityCatalog([new LoftLumenCapabilityContributor()]), configuration, new JudgeAccessPolicy());

        var verdict = await service.EvaluateAsync(new LumenTopologyAdmissionRequest
        {
            CapabilityId = "loft.remediation.draft-proposed-actions",
            Product = LumenProduct.Loft,
            DataClass = LumenDataClass.Sensitive,
            TransportAvailable = true,
        }, SubscriptionTier.Professional);
        return verdict.Value;
    }

    private static AIConfigurationService Configuration(string endpoint) => new(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["AI:Providers:own:Endpoint"] = endpoint,
            ["AI:Providers:own:Model"] = "m",
            ["AI:Providers:own:TimeoutSeconds"] = "10",
            ["AI:MaxEgressLocus"] = "Private",
            ["AI:StatePath"] = Path.Combine(Path.GetTempPath(), $"ai-{Guid.NewGuid():n}.json"),
        })
        .Build());

    private static JsonObject Completion(JsonObject message) => new()
    {
        ["model"] = "m",
        ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message }),
        ["usage"] = new JsonObject { ["total_tokens"] = 4 },
    };
}
