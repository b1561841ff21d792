using Belrorex.Core;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Application.Services.Intelligence;
using Belrorex.Core.Domain.Intelligence;
using Xunit;

namespace Belrorex.Tests.Ai;

public class TriageNarrationTests
{
    [Fact]
    public async Task The_fix_goes_to_the_provider_as_context_and_a_blank_answer_is_a_failure()
    {
        var client = new RecordingClient(" Put the patient's MRN in PID-3. ");
        var narration = new TriageNarrationService(new Resolver(client));
        var request = new TriageNarrationRequest { FindingMessage = "PID-3 is empty", ProceduralFix = "Populate PID-3 with the MRN", Location = "PID-3" };

        var narrated = await narration.NarrateAsync(request);
        client.Answer = "  ";
        var blank = await narration.NarrateAsync(request);

        Assert.Equal("Put the patient's MRN in PID-3.", narrated.Value.NarratedFix);
        Assert.Equal("stub", narrated.Value.ProviderId);
        Assert.Contains("Fix: Populate PID-3 with the MRN", client.Requests[0].UntrustedContext);
        Assert.Equal("NARRATION_EMPTY", blank.Error.Code);
    }

    private sealed class Resolver(IAIProviderClient client) : IAIProviderResolver
    {
        public Task<Result<IAIProviderClient>> CreateProviderAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(Result<IAIProviderClient>.Success(client));
    }

    private sealed class RecordingClient(string answer) : IAIProviderClient
    {
        public string Answer { get; set; } = answer;
        public List<AnalysisRequest> Requests { get; } = [];
        public string ProviderId => "stub";
        public bool IsLocal => true;
        public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);

        public Task<Result<AnalysisResult>> AnalyzeAsync(AnalysisRequest request, CancellationToken cancellationToken = default)
        {
            Requests.Add(request);
            return Task.FromResult(Result<AnalysisResult>.Success(new AnalysisResult { Response = Answer, TokensUsed = 7 }));
        }
    }
}
