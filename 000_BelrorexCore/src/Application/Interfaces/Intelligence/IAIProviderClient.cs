using Belrorex.Core.Domain.Intelligence;

namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>A client of one AI provider.</summary>
public interface IAIProviderClient
{
    /// <summary>Id of the provider (its key in the configuration).</summary>
    string ProviderId { get; }

    /// <summary>True when the provider runs on this machine, so no content leaves the device.</summary>
    bool IsLocal { get; }

    /// <summary>True when the provider answers.</summary>
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);

    /// <summary>Sends the request and returns the whole answer.</summary>
    Task<Result<AnalysisResult>> AnalyzeAsync(AnalysisRequest request, CancellationToken cancellationToken = default);
}
