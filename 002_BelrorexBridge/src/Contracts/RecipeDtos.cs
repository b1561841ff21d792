/*
 * Immutable response records for showing, installing and verifying recipes. Members marked
 * required must be set in every object initializer, while nullable ones, such as the optional
 * recipe sections, may be left unset and then stay null.
 */
namespace Belrorex.Bridge.Contracts;

using System.Collections.Generic;

/// <summary>
/// DTOs for recipe endpoints.
/// </summary>
public sealed record RecipeShowResponse
{
    public required string Kind { get; init; }
    public required string RecipeId { get; init; }
    public required int FormatVersion { get; init; }
    public required string PayloadSchema { get; init; }
    public required RecipeMetaView Meta { get; init; }
    public RecipeRedactionView? Redaction { get; init; }
    /// <summary>
    /// Unlike the optional sections, the regex list is required, so a recipe with no regexes must
    /// still be given a list, not null.
    /// </summary>
    public required IReadOnlyList<RecipeRegexView> Regexes { get; init; }
    public string? ForkedFrom { get; init; }
    public RecipeVendorProfileSummary? VendorProfile { get; init; }
    public RecipeGenerationConfigSummary? GenerationConfig { get; init; }
    public RecipeConformEndpointSummary? ConformEndpointSet { get; init; }

    /// <summary>
    /// Whether installing this recipe would succeed.
    /// </summary>
    public required bool WouldInstall { get; init; }

    /// <summary>Violations explaining the WouldInstall decision; empty when none apply.</summary>
    public required IReadOnlyList<RecipeViolationResponse> Violations { get; init; }
}

public sealed record RecipeInstallResponse
{
    public required string InstalledPath { get; init; }
    public required string Name { get; init; }
    public required string Kind { get; init; }
    public required string ActivationHint { get; init; }
}

public sealed record RecipeVerifyResponse
{
    public required bool Verified { get; init; }
    /// <summary>
    /// Carried together with ComputedId, so a client can see both identifiers when Verified is
    /// false.
    /// </summary>
    public required string RecipeId { get; init; }
    public required string ComputedId { get; init; }
}
