namespace Belrorex.Loft.Intelligence.Products.Models;

/// <summary>
/// Severity of an upgrade impact, weighting whether the changed code is
/// critical, common, or well-known before it reaches this site.
/// </summary>
public enum ImpactSeverity
{
    /// <summary>Low impact - minor or well-known behavior change.</summary>
    Low,
    /// <summary>Medium impact - behavior change worth reviewing before upgrade.</summary>
    Medium,
    /// <summary>High impact - changed code is common and likely affects this site.</summary>
    High,
    /// <summary>Critical impact - changed code is also flagged critical; do not upgrade without review.</summary>
    Critical
}
