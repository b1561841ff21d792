using Belrorex.Bridge.Application;

namespace Belrorex.Bridge.Contracts;

/// <summary>
/// Per-turn AI context passed by the client at chat time. Captures the user's current view, the entity
/// they pinned, and a bounded snapshot of supporting data. Every field is optional because older clients
/// send a flat shape (product/pathname/facility/vendor/interface/tab/errors); the structured fields below
/// are layered alongside and used when present.
/// </summary>
public record ChatContext
{
    /// <summary>Short route-shaped identifier for the current surface, e.g. "mllp-client".</summary>
    public string? Product { get; init; }

    /// <summary>The browser URL path of the current surface, e.g. "/mllp/client".</summary>
    public string? Pathname { get; init; }

    /// <summary>Vendor profile selected on the current surface.</summary>
    public string? VendorProfile { get; init; }

    /// <summary>HL7 version selected on the current surface.</summary>
    public string? Hl7Version { get; init; }

    /// <summary>Interface the user is working with.</summary>
    public string? ActiveInterfaceId { get; init; }

    /// <summary>Optional tool/tab label for finer granularity.</summary>
    public string? ActiveTabLabel { get; init; }

    /// <summary>Recent errors shown to the user; only the first few are used.</summary>
    public IReadOnlyList<string>? RecentErrors { get; init; }

    /// <summary>Displayed organization/workspace label.</summary>
    public string? OrganizationLabel { get; init; }

    /// <summary>Authoritative selected-org identifier selected by the client.</summary>
    public string? OrganizationId { get; init; }

    /// <summary>Authoritative selected-facility identifier selected by the client.</summary>
    public string? FacilityId { get; init; }

    /// <summary>Authoritative selected-interface identifier selected by the client.</summary>
    public string? InterfaceId { get; init; }

    /// <summary>Current authenticated role/capability posture supplied by the client.</summary>
    public string? Role { get; init; }

    /// <summary>
    /// Ambient operator context: workspace scope, current surface, active selections. Sent on every turn.
    /// </summary>
    public AmbientContext? Ambient { get; init; }

    /// <summary>
    /// Single pane the user is foregrounded on right now, with a curated kind and a key/value snapshot of
    /// the payload.
    /// </summary>
    public PaneContextPayload? Pane { get; init; }

    /// <summary>
    /// User-pinned context items (functions, messages, events) to keep in scope across turns. The client
    /// owns the pin list and may pin any number; the bridge truncates to fit the prompt budget.
    /// </summary>
    public IReadOnlyList<PinPayload>? Pins { get; init; }
}

/// <summary>Workspace-scoped ambient context.</summary>
public record AmbientContext
{
    /// <summary>
    /// When this is null, or all three of its fields are blank, no workspace heading is written.
    /// </summary>
    public ChatWorkspaceContext? Workspace { get; init; }

    /// <summary>Route-shaped product identifier, e.g. "Hermes/mllp-client".</summary>
    public string? Product { get; init; }

    /// <summary>Browser pathname, e.g. <c>/mllp/client</c>.</summary>
    public string? Route { get; init; }

    /// <summary>Optional tool/tab label for finer granularity.</summary>
    public string? ActiveTabLabel { get; init; }

    /// <summary>
    /// Written into the prompt only when non-blank; the same holds for Hl7Version.
    /// </summary>
    public string? VendorProfile { get; init; }
    public string? Hl7Version { get; init; }
}

/// <summary>Curated pane snapshot.</summary>
public record PaneContextPayload
{
    /// <summary>Route-shaped pane kind, e.g. "/adt/messages/search", "/devhelper/events".</summary>
    public string Kind { get; init; } = string.Empty;

    /// <summary>Free-form snapshot the client extracted from the pane.</summary>
    public IReadOnlyDictionary<string, object>? Data { get; init; }

    /// <summary>
    /// Optional, server-verifiable synthetic artifact selected by an investigation operation. Bridge verifies
    /// the route, synthetic classification, exact content and digest before it can add trusted cloud-AI context.
    /// </summary>
    public SyntheticArtifactCandidate? SyntheticArtifact { get; init; }
}

/// <summary>Client-provided candidate for exact synthetic-artifact provenance.</summary>
public record SyntheticArtifactCandidate
{
    /// <summary>
    /// "loft-alert-synthetic-context" selects stored-alert verification. Any other value binds only
    /// if it names the built-in synthetic question kind.
    /// </summary>
    public string? Kind { get; init; }
    /// <summary>
    /// Hashed as UTF-8; it must be non-blank and match DigestSha256 exactly.
    /// </summary>
    public string? Content { get; init; }
    /// <summary>
    /// Exactly 64 lowercase hex characters; uppercase is rejected.
    /// </summary>
    public string? DigestSha256 { get; init; }
}

/// <summary>One pinned context item.</summary>
public record PinPayload
{
    /// <summary>"function" | "message" | "event" | "pane" — informs the prompt formatter.</summary>
    public string Kind { get; init; } = "pane";

    /// <summary>
    /// Rendered after the bracketed kind in a numbered line and counted against the pin budget; no
    /// check is applied to it.
    /// </summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>Sanitized payload appropriate to the kind (HL7 segments, hex dump, request body shape).</summary>
    public object? FullPayload { get; init; }
}
