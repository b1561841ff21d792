using System.Diagnostics;
using System.Text.Json;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence.Agent;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Services.Intelligence;

/// <summary>
/// The agent capability test: sends the configured provider a plain chat canary, a JSON canary, a tool
/// canary and <see cref="MultiStepRounds"/> tool rounds, grades the answers and stores the record with
/// the configuration (<see cref="IAIConfigurationService.SaveCapabilityProbeAsync"/>).
/// </summary>
public sealed class CapabilityProber : ICapabilityProber
{
    /// <summary>Tool rounds of the multi-step canary; all must be answered with the expected call.</summary>
    public const int MultiStepRounds = 3;

    private const string CanaryTool = "report_probe_status";

    private static readonly AgentToolDescriptor[] CanaryTools =
    [
        new(CanaryTool, "Reports the status of the capability test.",
            [new AgentToolParameter("status", "string", "The status to report.")]),
    ];

    private readonly IAIConfigurationService _configuration;
    private readonly HttpClient _httpClient;
    private readonly TimeProvider _time;
    private readonly IAiProviderErrorJournal? _errors;

    public CapabilityProber(
        IAIConfigurationService configuration,
        HttpClient? httpClient = null,
        TimeProvider? time = null,
        IAiProviderErrorJournal? errors = null)
    {
        _configuration = configuration;
        _httpClient = httpClient ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        _time = time ?? TimeProvider.System;
        _errors = errors;
    }

    /// <inheritdoc />
    public async Task<Result<CapabilityProbeOutcome>> ProbeAsync(string providerId, CancellationToken cancellationToken = default)
    {
        var loaded = await _configuration.LoadConfigurationAsync(cancellationToken).ConfigureAwait(false);
        if (loaded.IsFailure)
            return Result<CapabilityProbeOutcome>.Failure(loaded.Error);
        if (!loaded.Value.Providers.TryGetValue(providerId, out var settings) ||
            !Uri.TryCreate(settings.Endpoint, UriKind.Absolute, out var endpoint) ||
            (endpoint.Scheme != Uri.UriSchemeHttp && endpoint.Scheme != Uri.UriSchemeHttps))
        {
            return Result<CapabilityProbeOutcome>.Failure(Error.Create("AI_NOT_CONFIGURED",
                $"AI provider '{providerId}' is not configured with an http(s) endpoint (AI:Providers:{providerId}:Endpoint)."));
        }

        var client = new OpenAiCompatibleProviderClient(providerId, settings, _httpClient);
        var stopwatch = Stopwatch.StartNew();
        var chat = await client.AnalyzeAsync(new AnalysisRequest
        {
            Prompt = "Capability test: reply with the single word READY.",
            MaxTokens = 16,
            Temperature = 0,
        }, cancellationToken).ConfigureAwait(false);
        var elapsed = stopwatch.Elapsed;

        CapabilityProbeRecord record;
        string detail;
        if (chat.IsFailure)
        {
            _errors?.Record(providerId, chat.Error.Message);
            record = NewRecord(settings, ProbeGrade.Unavailable);
            detail = chat.Error.Message;
        }
        else
        {
            var structured = await client.AnalyzeAsync(new AnalysisRequest
            {
                Prompt = "Capability test: answer with only the JSON object {\"status\":\"ok\"} and nothing else.",
                Temperature = 0,
            }, cancellationToken).ConfigureAwait(false);
            var structuredOutput = structured.IsSuccess && IsJsonObject(structured.Value.Response);

            var passes = 0;
            var native = false;
            for (var round = 1; round <= MultiStepRounds; round++)
            {
                var status = $"step-{round}";
                var tools = await client.AnalyzeWithToolsAsync(new AnalysisRequest
                {
                    Prompt = $"Capability test: call {CanaryTool} with {{\"status\":\"{status}\"}}.",
                    Temperature = 0,
                }, CanaryTools, [], cancellationToken).ConfigureAwait(false);
                var call = tools.IsSuccess
                    ? tools.Value.ToolCalls.FirstOrDefault(turn => turn.ToolName == CanaryTool)
                    : null;
                if (call is null)
                    continue;
                native |= round == 1;
                if (StatusOf(call.ArgumentsJson) == status)
                    passes++;
            }

            record = NewRecord(settings, native ? ProbeGrade.Native : ProbeGrade.Prompted) with
            {
                ChatCompletion = true,
                StructuredOutput = structuredOutput,
                NativeToolCalling = native,
                MultiStepCanaryPasses = passes,
                MultiStepCanaryRequired = MultiStepRounds,
                TimeToFirstTokenMilliseconds = Math.Round(elapsed.TotalMilliseconds, 1),
                TokensPerSecond = elapsed > TimeSpan.Zero && chat.Value.TokensUsed > 0
                    ? Math.Round(chat.Value.TokensUsed / elapsed.TotalSeconds, 1)
                    : null,
            };
            detail = native
                ? $"Native tool calling; {passes}/{MultiStepRounds} multi-step rounds passed; structured output {(structuredOutput ? "yes" : "no")}."
                : $"Chat answered without a native tool call; tools must be prompted. Structured output {(structuredOutput ? "yes" : "no")}.";
        }

        var saved = await _configuration.SaveCapabilityProbeAsync(providerId, record, cancellationToken).ConfigureAwait(false);
        return saved.IsFailure
            ? Result<CapabilityProbeOutcome>.Failure(saved.Error)
            : Result<CapabilityProbeOutcome>.Success(new CapabilityProbeOutcome(record, detail));
    }

    private CapabilityProbeRecord NewRecord(AIProviderSettings settings, ProbeGrade grade) => new()
    {
        Grade = grade,
        ProbedAt = _time.GetUtcNow(),
        Endpoint = settings.Endpoint ?? string.Empty,
        Model = settings.Model ?? string.Empty,
        MultiStepCanaryRequired = MultiStepRounds,
    };

    private static bool IsJsonObject(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text.Trim());
            return document.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string? StatusOf(string? argumentsJson)
    {
        if (string.IsNullOrWhiteSpace(argumentsJson))
            return null;
        try
        {
            using var document = JsonDocument.Parse(argumentsJson);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("status", out var status) &&
                   status.ValueKind == JsonValueKind.String
                ? status.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
