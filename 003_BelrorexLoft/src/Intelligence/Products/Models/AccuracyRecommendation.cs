namespace Belrorex.Loft.Intelligence.Products.Models;

/// <summary>
/// Recommendation for how to treat a validation rule based on its accuracy score.
/// </summary>
public enum AccuracyRecommendation
{
    /// <summary>Rule has a low false positive rate; keep it as-is.</summary>
    Keep,
    /// <summary>Rule has a moderate false positive rate for this vendor; consider demoting its severity for this vendor.</summary>
    AdjustForVendor,
    /// <summary>Rule has a high false positive rate for this vendor; disable it for this vendor.</summary>
    DisableForVendor
}
