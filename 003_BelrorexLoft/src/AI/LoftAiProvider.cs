using Microsoft.Extensions.Logging;
using Belrorex.Core;
using Belrorex.Core.Application.Interfaces.Intelligence;
using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Loft.AI;

/// <summary>
/// Loft-specific AI provider that wraps the core AI infrastructure,
/// adding Loft's system context for healthcare interface expertise.
/// </summary>
public class LoftAiProvider : ILoftAiProvider
{
    private const string LoftSystemContext =
        "You are Belrorex Loft, an enterprise healthcare interface monitoring system. " +
        "You are analyzing live interface traffic.\n\n";

    private readonly IAIProviderResolver _providerFactory;
    private readonly IJudgeAccessPolicy _accessPolicy;
    private readonly IAIConfigurationService _configService;
    private readonly ILogger<LoftAiProvider> _logger;
    private readonly IAiProviderErrorJournal? _errorJournal;
    private IAIProviderClient? _cachedProvider;

    public LoftAiProvider(
        IAIProviderResolver providerFactory,
        IJudgeAccessPolicy accessPolicy,
        IAIConfigurationService configService,
        ILogger<LoftAiProvider> logger,
        IAiProviderErrorJournal? errorJournal = null)
    {
        _providerFactory = providerFactory;
        _accessPolicy = accessPolicy;
        _configService = configService;
        _logger = logger;
        _errorJournal = errorJournal;
    }

    /// <summary>
    /// Token usage from the most recent AI call, for cost attribution.
    /// </summary>
    public TokenUsageRecord? LastUsage { get; private set; }

    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        // Any exception from resolution or the provider's own check is reported as unavailable
        // rather than propagated.
        try
        {
            var provider = await GetOrCreateProviderAsync(cancellationToken);
            if (provider is null) return false;
            return await provider.IsAvailableAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "AI provider availability check failed");
            return false;
        }
    }

    /// <summary>
    /// Analyze content using LLM for semantic triage.
    /// Adds Loft system context to the prompt for healthcare interface expertise.
    /// </summary>
    public Task<Result<AnalysisResult>> AnalyzeForTriageAsync(
        string prompt,
        string? context,
        CancellationToken cancellationToken = default)
    {
        return AnalyzeAsync(BuildRequest(prompt, context), cancellationToken);
    }

    /// <summary>
    /// Streaming counterpart of <see cref="AnalyzeForTriageAsync"/>: identical Loft system
    /// context, but token deltas flow as provider chunks arrive.
    /// </summary>
    public IAsyncEnumerable<AiStreamChunk> AnalyzeForTriageStreamAsync(
        string prompt,
        string? context,
        CancellationToken cancellationToken = default)
    {
        return AnalyzeStreamAsync(BuildRequest(prompt, context), cancellationToken);
    }

    /// <summary>
    /// Run a fully-formed analysis request through the access-policy gate, recording usage and
    /// failures. Backs the triage path.
    /// </summary>
    public async Task<Result<AnalysisResult>> AnalyzeAsync(
        AnalysisRequest request,
        CancellationToken cancellationToken = default)
    {
        var provider = await GetOrCreateProviderAsync(cancellationToken);
        if (provider is null)
        {
            // The journal is optional. When it was not injected, this failure is only returned,
            // never recorded.
            _errorJournal?.Record("unconfigured", "AI provider not configured. Run 'belrorex ai configure' to set up a provider.");
            return Result<AnalysisResult>.Failure("AI provider not configured. Run 'belrorex ai configure' to set up a provider.");
        }

        // Judge on-device guarantee: the access policy is evaluated before any token
        // leaves the process.
        var egress = await EnsureEgressAllowedAsync(
            provider, EgressContentLength(request), contentIsSynthetic: request.SyntheticArtifact is not null, cancellationToken);
        if (egress.IsFailure)
        {
            _errorJournal?.Record(provider.ProviderId, egress.Error.Message);
            return Result<AnalysisResult>.Failure(egress.Error);
        }

        var result = await provider.AnalyzeAsync(request, cancellationToken);
        if (result.IsSuccess)
        {
            // Passes the request context as the operation label for the usage record.
            RecordUsage(provider, result.Value.TokensUsed, request.Context);
        }
        else
        {
            _errorJournal?.Record(provider.ProviderId, result.Error.Message);
        }
        return result;
    }

    /// <summary>
    /// Streaming analysis entry point: identical semantics to <see cref="AnalyzeAsync"/>
    /// (judge egress gate, usage recording, error journaling), but yields provider chunks as
    /// tokens arrive. Falls back to a whole-response chunk followed by a final chunk when the
    /// provider cannot stream (<see cref="IStreamingAIProvider"/> not implemented or disabled).
    /// </summary>
    public async IAsyncEnumerable<AiStreamChunk> AnalyzeStreamAsync(
        AnalysisRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Failures are yielded as chunks instead of thrown, so a consumer of the stream handles
        // every failure through one path.
        var provider = await GetOrCreateProviderAsync(cancellationToken);
        if (provider is null)
        {
            _errorJournal?.Record("unconfigured", "AI provider not configured. Run 'belrorex ai configure' to set up a provider.");
            yield return AiStreamChunk.Failure("AI provider not configured. Run 'belrorex ai configure' to set up a provider.");
            yield break;
        }

        var egress = await EnsureEgressAllowedAsync(
            provider, EgressContentLength(request), contentIsSynthetic: request.SyntheticArtifact is not null, cancellationToken);
        if (egress.IsFailure)
        {
            _errorJournal?.Record(provider.ProviderId, egress.Error.Message);
            yield return AiStreamChunk.Failure(egress.Error.Message);
            yield break;
        }

        // A provider that implements streaming but reports it as unsupported takes the
        // whole-response path below.
        if (provider is IStreamingAIProvider streaming && streaming.SupportsStreaming)
        {
            await foreach (var chunk in streaming.AnalyzeStreamAsync(request, cancellationToken).WithCancellation(cancellationToken))
            {
                // Usage is recorded only on a done chunk without an error. An error chunk is
                // journaled, and any chunk is still passed through, so callers see errors in the
                // stream itself.
                if (chunk.Done && chunk.Error is null)
                    RecordUsage(provider, chunk.TokensUsed, request.Context);
                else if (chunk.Error is { } err)
                    _errorJournal?.Record(provider.ProviderId, err);

                yield return chunk;
            }

            // Stops here so the whole-response fallback below never runs after a streamed answer.
            yield break;
        }

        // The fallback yields the same shape a streamed answer ends with: one text chunk, then a
        // final chunk carrying the token count.
        var result = await provider.AnalyzeAsync(request, cancellationToken);
        if (result.IsFailure)
        {
            _errorJournal?.Record(provider.ProviderId, result.Error.Message);
            yield return AiStreamChunk.Failure(result.Error.Message);
        }
        else
        {
            RecordUsage(provider, result.Value.TokensUsed, request.Context);
            yield return AiStreamChunk.Text(result.Value.Response);
            yield return AiStreamChunk.Final(result.Value.TokensUsed);
        }
    }

    /// <summary>
    /// Fixed limits for triage: at most 1000 tokens and temperature 0.3. The system context is
    /// prepended, so the prompt sent is always longer than the caller's prompt.
    /// </summary>
    private static AnalysisRequest BuildRequest(string prompt, string? context) =>
        new AnalysisRequest
        {
            Prompt = LoftSystemContext + prompt,
            Context = context,
            MaxTokens = 1000,
            Temperature = 0.3
        };

    /// <summary>
    /// Rough prompt + payload length of an analysis request, in characters, for the judge
    /// egress policy's max-egress-locus evaluation.
    /// </summary>
    private static int EgressContentLength(AnalysisRequest request) =>
        request.Prompt.Length + (request.UntrustedContext?.Length ?? 0) + (request.Turns?.Sum(t => t.Content.Length) ?? 0);

    private void RecordUsage(IAIProviderClient provider, int tokensUsed, string? operation)
    {
        // Replaced on every successful call, so it holds only the most recent usage. It is not
        // synchronized, so concurrent calls can overwrite each other.
        LastUsage = new TokenUsageRecord
        {
            Provider = provider.ProviderId,
            TokensUsed = tokensUsed,
            Timestamp = DateTime.UtcNow,
            Operation = operation
        };

        _logger.LogDebug(
            "Loft AI call completed: provider={Provider}, tokens={Tokens}, operation={Operation}",
            provider.ProviderId, tokensUsed, operation);
    }

    /// <summary>
    /// Caches only a successful resolution. A failure is not cached and is retried on the next
    /// call. Once set, the provider is reused for this instance's lifetime, so configuration
    /// changes do not change which provider is used.
    /// </summary>
    private async Task<IAIProviderClient?> GetOrCreateProviderAsync(CancellationToken cancellationToken)
    {
        if (_cachedProvider is not null)
            return _cachedProvider;

        var result = await _providerFactory.CreateProviderAsync(cancellationToken);
        if (result.IsFailure)
        {
            _logger.LogDebug("AI provider factory returned failure: {Error}", result.Error);
            return null;
        }

        _cachedProvider = result.Value;
        return _cachedProvider;
    }

    /// <summary>
    /// Loads the deployment configuration on every call rather than once, so a changed deployment
    /// mode, opt-in or egress ceiling applies to the next request. Only a failed load is
    /// short-circuited here; everything else goes to the access policy.
    /// </summary>
    private async Task<Belrorex.Core.Result> EnsureEgressAllowedAsync(
        IAIProviderClient provider, int contentLength, bool contentIsSynthetic, CancellationToken cancellationToken)
    {
        var configResult = await _configService.LoadConfigurationAsync(cancellationToken);
        if (configResult.IsFailure)
        {
            // Fail closed on the confinement guarantee: a local provider still satisfies it
            // (no address attached); any non-local provider cannot be proven under an
            // unreadable deployment config, so the call is refused — never "permissive-skip",
            // which would transmit live interface content to an unvalidated destination.
            return provider.IsLocal
                ? Belrorex.Core.Result.Success()
                : Belrorex.Core.Result.Failure(Belrorex.Core.Error.Create(
                    "SEMANTIC_JUDGE_NOT_ON_DEVICE",
                    "Loft AI triage could not resolve the AI deployment configuration; refusing a non-local provider to keep live message content on-device."));
        }

        var config = configResult.Value;
        // TryGetValue leaves settings null when the active provider has no entry; the context then
        // carries a null locus and endpoint, and the policy decides what that means.
        config.Providers.TryGetValue(config.ActiveProvider, out var settings);

        var context = new JudgeAccessContext
        {
            Mode = config.DeploymentMode,
            ProviderIsLocal = provider.IsLocal,
            ContentIsSynthetic = contentIsSynthetic,
            BaaOptIn = config.BaaOptIn,
            RequireOnDeviceForAnyContent = config.RequireOnDeviceForAnyContent,
            MaxEgressLocus = config.EffectiveMaxEgressLocus,
            ProviderLocus = settings?.DeclaredLocus,
            ProviderId = provider.ProviderId,
            Endpoint = settings?.Endpoint,
            ContentLength = contentLength,
        };

        return _accessPolicy.Evaluate(context);
    }
}
