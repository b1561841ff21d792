using Belrorex.Core;

namespace Belrorex.Bridge.Services.HostedInference;

/// <summary>Reads and writes the explicit hosted inference settings (model, workspace scope, administrator acknowledgment).</summary>
public interface IHostedInferenceSettingsService
{
    /// <summary>The settings and activation as they stand now.</summary>
    Task<HostedInferenceSettingsSnapshot> ResolveAsync(CancellationToken cancellationToken = default);

    /// <summary>Stores an update; fails when hosted inference is not writable here or a value is invalid.</summary>
    Task<Result> UpdateAsync(HostedInferenceSettingsUpdate update, CancellationToken cancellationToken = default);
}
