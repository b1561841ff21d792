using Belrorex.Core.Application.Interfaces.Artifacts;
using Belrorex.Core.Application.Interfaces.Catalog;
using Belrorex.Core.Application.Interfaces.Data;
using Belrorex.Core.Application.Interfaces.Recipes;
using Belrorex.Core.Application.Interfaces.VendorIntelligence;

namespace Belrorex.Core.Application.Services.Artifacts;

/// <summary>
/// Gathers the artifacts from their sources (the scenario catalog, the vendor profiles, the data
/// packages and the installed recipes) and filters them.
/// </summary>
public sealed class ArtifactCatalogService : IArtifactCatalogService
{
    /// <summary>The most items one search returns.</summary>
    public const int MaxLimit = 100;

    private readonly ICatalogService _catalog;
    private readonly IVendorProfileService _profiles;
    private readonly IDataPackageManager _packages;
    private readonly IRecipeStore _recipes;

    public ArtifactCatalogService(ICatalogService catalog, IVendorProfileService profiles, IDataPackageManager packages, IRecipeStore recipes)
    {
        _catalog = catalog;
        _profiles = profiles;
        _packages = packages;
        _recipes = recipes;
    }

    public async Task<Result<ArtifactSearchResult>> SearchArtifactsAsync(ArtifactSearchQuery query, CancellationToken cancellationToken = default)
    {
        if (query.Limit < 1 || query.Limit > MaxLimit)
            return Result<ArtifactSearchResult>.Failure(Error.Validation($"limit must be between 1 and {MaxLimit}; got {query.Limit}."));
        if (query.InstalledOnly && query.AvailableOnly)
            return Result<ArtifactSearchResult>.Failure(Error.Validation("installedOnly and availableOnly exclude each other."));

        var items = new List<ArtifactSearchItem>();
        items.AddRange(_catalog.ListScenarios(null).Select(s => new ArtifactSearchItem
        {
            Id = "scenario:" + s.Id, Name = s.Id, Kind = "scenario", Title = s.Name, Description = s.Description,
            Standard = s.Standard, MessageType = s.MessageType, Source = "catalog", Installed = true,
        }));
        items.AddRange(_profiles.GetAllProfiles().Select(p => new ArtifactSearchItem
        {
            Id = "vendor-profile:" + p.Key, Name = p.Key, Kind = "vendor-profile",
            Title = $"{p.Profile.Vendor} {p.Profile.InterfaceName}", Vendor = p.Profile.Vendor, Standard = p.Profile.Standard,
            MessageType = string.Join(", ", p.Profile.MessageTypes), Source = "vendor-profiles", Installed = true,
        }));
        items.AddRange((await _packages.ListPackagesAsync(cancellationToken)).Select(p => new ArtifactSearchItem
        {
            Id = "data-package:" + p.Name, Name = p.Name, Kind = "data-package", Title = p.Name, Description = p.Description,
            Source = "data-packages", Installed = p.IsInstalled,
            InstallCommand = p.IsInstalled ? null : "belrorex data install " + p.Name,
        }));
        items.AddRange(_recipes.ListProvenance().Select(r => new ArtifactSearchItem
        {
            Id = r.RecipeId, Name = Path.GetFileName(r.Path), Kind = "recipe", Title = Path.GetFileName(r.Path),
            Source = "recipe-store", Installed = true, ForkedFrom = r.ForkedFrom,
        }));

        var matched = items.Where(i => Matches(i, query))
            .OrderBy(i => i.Kind, StringComparer.Ordinal).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return Result<ArtifactSearchResult>.Success(
            new ArtifactSearchResult(matched.Take(query.Limit).ToList(), matched.Count, matched.Count > query.Limit));
    }

    private static bool Matches(ArtifactSearchItem item, ArtifactSearchQuery query)
    {
        if (query.InstalledOnly && !item.Installed) return false;
        if (query.AvailableOnly && (item.Installed || item.InstallCommand is null)) return false;
        if (!Same(query.Kind, item.Kind) || !Same(query.Vendor, item.Vendor) || !Same(query.Standard, item.Standard)) return false;
        if (!string.IsNullOrWhiteSpace(query.MessageType)
            && !(item.MessageType ?? string.Empty).Replace('_', '^').Split(", ")
                .Contains(query.MessageType.Trim().Replace('_', '^'), StringComparer.OrdinalIgnoreCase))
            return false;

        if (string.IsNullOrWhiteSpace(query.Query)) return true;
        var text = query.Query.Trim();
        return new[] { item.Id, item.Name, item.Title, item.Description, item.Vendor, item.MessageType }
            .Any(f => f?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    private static bool Same(string? filter, string? value) =>
        string.IsNullOrWhiteSpace(filter) || string.Equals(filter.Trim(), value, StringComparison.OrdinalIgnoreCase);
}
