namespace Belrorex.Core.Domain.Catalog;

/// <summary>
/// Narrows a catalog listing; every part is optional and the parts given must all match (case
/// ignored). <see cref="SearchQuery"/> matches the id, name, description, message type or a tag.
/// </summary>
public sealed record ScenarioCatalogFilter(
    string? Category = null,
    string? MessageType = null,
    IReadOnlyList<string>? Tags = null,
    string? SearchQuery = null);
