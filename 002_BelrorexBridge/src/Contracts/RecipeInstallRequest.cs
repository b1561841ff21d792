/*
 * Carries the install request body fields; both strings stay null when omitted.
 */
namespace Belrorex.Bridge.Contracts;

/// <summary>POST /api/recipes/install request body.</summary>
public sealed record RecipeInstallRequest
{
    public string? Artifact { get; init; }
    public string? Name { get; init; }
    /// <summary>
    /// A non-nullable bool, so it reads false when the body leaves it out.
    /// </summary>
    public bool Force { get; init; }
}
