namespace Belrorex.Core.Application.Interfaces.Artifacts;

/// <summary>Searches everything installable or installed: scenarios, vendor profiles, data packages, recipes.</summary>
public interface IArtifactCatalogService
{
    /// <summary>
    /// The artifacts that pass the query, by kind and name. Fails when the limit is outside 1 to
    /// <c>100</c> or both installed-only and available-only are asked.
    /// </summary>
    Task<Result<ArtifactSearchResult>> SearchArtifactsAsync(ArtifactSearchQuery query, CancellationToken cancellationToken = default);
}
