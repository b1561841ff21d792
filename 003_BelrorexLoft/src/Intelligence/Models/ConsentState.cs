namespace Belrorex.Loft.Intelligence.Models;

/// <summary>
/// User consent state persisted in TenantConfiguration.ConfigJson under root key "consent"
/// (spec 016-federated-bulletin-c3b). Absent "consent" key → consent disabled (safe default).
/// </summary>
public record ConsentState
{
    /// <summary>Whether consent to share intelligence categories is active.</summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// Consent level: "standard" (metadata) or "full" (aggregated mode, Phase B).
    /// Default: "standard".
    /// </summary>
    public string ConsentLevel { get; init; } = "standard";

    /// <summary>True once the user has acknowledged the privacy notice.</summary>
    public bool FirstRunAcknowledged { get; init; }

    /// <summary>
    /// Stable value-pseudonymization key, generated once at Enable time.
    /// Must never appear in any contribution payload.
    /// </summary>
    public string InstallationId { get; init; } = string.Empty;

    /// <summary>Per-category sharing controls (reset to all-true on each Enable).</summary>
    public ConsentCategories Categories { get; init; } = new();

    /// <summary>Retention settings.</summary>
    public ConsentRetention Retention { get; init; } = new();
}

/// <summary>Per-category consent flags; reset to all-true at consent Enable.</summary>
public record ConsentCategories
{
    /// <summary>
    /// All four switches start true, so a categories object built or read without explicit values
    /// opts into every category. Sharing is not on by default, because ConsentState.Enabled starts
    /// false. Turning one category off leaves the others untouched. Being a record, two instances
    /// with the same four values compare equal.
    /// </summary>
    public bool InterfaceMetadata { get; init; } = true;
    public bool MessageTemplates { get; init; } = true;
    public bool ValidationPatterns { get; init; } = true;
    public bool DeviationFingerprints { get; init; } = true;
}

/// <summary>Retention settings that also gate automatic pruning.</summary>
public record ConsentRetention
{
    /// <summary>Maximum age of MessageStructureSnapshot rows before auto-pruning (30/60/90 days; default 30).</summary>
    public int LocalBufferDays { get; init; } = 30;
}
