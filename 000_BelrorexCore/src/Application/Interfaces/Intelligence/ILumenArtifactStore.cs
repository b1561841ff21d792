using Belrorex.Core.Application.Services.Intelligence.Artifacts;

namespace Belrorex.Core.Application.Interfaces.Intelligence;

/// <summary>Local store of the artifacts agent tools produce; reads are integrity-checked.</summary>
public interface ILumenArtifactStore
{
    /// <summary>Stores an artifact and returns its reference.</summary>
    Task<Result<LumenArtifactReference>> PutAsync(LumenArtifactWriteRequest request, CancellationToken cancellationToken = default);

    /// <summary>Reads an artifact back; fails when it is missing or its content no longer matches its id.</summary>
    Task<Result<LumenArtifact>> ReadAsync(string artifactId, CancellationToken cancellationToken = default);
}
