/*
 * Defines immutable, init-only records that describe a chat request: a required message list plus
 * optional context and posture. The context nests ambient, pane and pinned-item data, and also
 * carries flat fields of its own that overlap the ambient ones.
 */
namespace Belrorex.Bridge.Application;

using System.Text.Json;
using Belrorex.Bridge.Contracts;

public record ChatWorkspaceContext
{
    public string? OrgName { get; init; }
    public string? FacilityName { get; init; }
    public string? PinnedInterfaceId { get; init; }
}

public record AmbientContext
{
    public string? Product { get; init; }
    public string? Route { get; init; }
    public string? ActiveTabLabel { get; init; }
    public string? VendorProfile { get; init; }
    public string? Hl7Version { get; init; }
    public ChatWorkspaceContext? Workspace { get; init; }
}

public record PaneContextPayload
{
    public string Kind { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty dictionary, so Data is never null unless a caller sets it to null.
    /// Record equality compares this dictionary by reference, not by its contents.
    /// </summary>
    public IReadOnlyDictionary<string, object> Data { get; init; } = new Dictionary<string, object>();
    public SyntheticArtifactCandidate? SyntheticArtifact { get; init; }
}

public record SyntheticArtifactCandidate
{
    public string Kind { get; init; } = string.Empty;
    public string DigestSha256 { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
}

public record PinPayload
{
    public string Id { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public object? FullPayload { get; init; }
}

public record ChatContext
{
    public AmbientContext? Ambient { get; init; }
    public PaneContextPayload? Pane { get; init; }
    public IReadOnlyList<PinPayload>? Pins { get; init; }

    /// <summary>
    /// These flat fields overlap Product, VendorProfile, Hl7Version and ActiveTabLabel on Ambient.
    /// Both can be set, and nothing here decides which one wins.
    /// </summary>
    public string? Product { get; init; }
    public string? Pathname { get; init; }
    public string? VendorProfile { get; init; }
    public string? Hl7Version { get; init; }
    public string? ActiveInterfaceId { get; init; }
    public string? ActiveTabLabel { get; init; }
    public IReadOnlyList<string>? RecentErrors { get; init; }
}

public record ChatRequest
{
    /// <summary>
    /// Required, so every initializer must set Messages; an empty list still meets that rule.
    /// </summary>
    public required IReadOnlyList<ChatMessage> Messages { get; init; }
    public ChatContext? Context { get; init; }
    public string? Posture { get; init; }
}
