using Belrorex.Core.Domain.Validation;
using BelrorexConfiguration = Belrorex.Loft.Configuration;

namespace Belrorex.Loft.Services;

/// <summary>
/// Options that shape how Loft processes a single order message.
/// </summary>
public sealed record LoftProcessingOptions
{
    /// <summary>Default options used when a source definition carries no extended settings.</summary>
    public static LoftProcessingOptions Default { get; } = new();

    /// <summary>
    /// The validation mode lifted from the source definition's
    /// <c>validationMode</c> flag (<c>strict</c>/<c>lenient</c>).
    /// </summary>
    public ValidationMode Mode { get; init; } = ValidationMode.Lenient;

    /// <summary>Validation profile to apply after parse, or <c>null</c> for no profile checks.</summary>
    public string? ProfileName { get; init; }

    /// <summary>When <c>true</c>, profile warnings produce operational alerts.</summary>
    public bool AlertOnWarnings { get; init; }

    /// <summary>
    /// When <c>true</c>, record the (patient, accession) &lt;-&gt; (order, procedure,
    /// requested procedure) linkage so a downstream image-storage ingest can attach by
    /// accession. Config: <c>trackOrderLinkage</c>.
    /// </summary>
    public bool TrackOrderLinkage { get; init; }

    /// <summary>
    /// When <c>true</c>, verify patient identity by querying an MPI. Config:
    /// <c>verifyIdentity</c>.
    /// </summary>
    public bool VerifyIdentity { get; init; }

    /// <summary>
    /// MPI endpoint to query for identity verification, or <c>null</c> when identity
    /// verification is off or no endpoint is configured. Config: <c>mpiEndpoint</c>.
    /// </summary>
    public string? MpiEndpoint { get; init; }

    /// <summary>Per-MPI-query timeout. Config: <c>mpiTimeout</c>.</summary>
    public TimeSpan MpiTimeout { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// When <c>true</c> (default), operational alerts are emitted.
    /// </summary>
    public bool EmitAlerts { get; init; } = true;

    /// <summary>
    /// Builds processing options from an implementation source definition.
    /// </summary>
    public static LoftProcessingOptions FromSourceDefinition(BelrorexConfiguration.SourceDefinition def)
        => new()
        {
            Mode = ParseMode(def.ValidationMode),
            ProfileName = string.IsNullOrWhiteSpace(def.Profile) ? null : def.Profile,
            AlertOnWarnings = def.AlertOnWarnings == true,
            TrackOrderLinkage = def.TrackOrderLinkage == true,
            VerifyIdentity = def.VerifyIdentity == true,
            MpiEndpoint = (def.VerifyIdentity == true && !string.IsNullOrWhiteSpace(def.MpiEndpoint)) ? def.MpiEndpoint : null,
            MpiTimeout = def.GetMpiTimeout() ?? TimeSpan.FromSeconds(3)
        };

    /// <summary>
    /// Maps a configuration <c>validationMode</c> string (<c>strict</c>/<c>lenient</c>)
    /// onto <see cref="ValidationMode"/>.
    /// </summary>
    public static ValidationMode ParseMode(string? validationMode)
        => string.Equals(validationMode, "strict", StringComparison.OrdinalIgnoreCase)
            ? ValidationMode.Strict
            : ValidationMode.Lenient;
}
