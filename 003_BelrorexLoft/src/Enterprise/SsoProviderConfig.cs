/*
 * Immutable per-organization settings for one single sign-on provider, with optional metadata,
 * client and issuer fields plus enable and provisioning flags.
 */
namespace Belrorex.Loft.Enterprise;

/// <summary>
/// SSO provider configuration for an organization.
/// </summary>
public record SsoProviderConfig
{
    public Guid Id { get; init; }
    public Guid OrgId { get; init; }
    public required string ProviderType { get; init; }
    public required string DisplayName { get; init; }
    public string? MetadataUrl { get; init; }
    public string? MetadataXml { get; init; }
    public string? ClientId { get; init; }
    public string? ClientSecret { get; init; }
    public string? IssuerUrl { get; init; }
    /// <summary>
    /// Both flags default to true when not set.
    /// </summary>
    public bool Enabled { get; init; } = true;
    public bool JitProvisioning { get; init; } = true;
    /// <summary>
    /// A config may lack a recorded creator.
    /// </summary>
    public Guid? CreatedBy { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
}
