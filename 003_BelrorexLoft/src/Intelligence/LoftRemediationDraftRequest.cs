namespace Belrorex.Loft.Intelligence;

/// <summary>
/// Client → server request body for the remediation draft endpoint,
/// identifying the target by <see cref="FingerprintKey"/> or
/// <see cref="InterfaceId"/>.
/// </summary>
public sealed record LoftRemediationDraftRequest
{
    /// <summary>
    /// Both targets are optional; this record never requires either to be set.
    /// </summary>
    public string? FingerprintKey { get; init; }

    public string? InterfaceId { get; init; }
}
