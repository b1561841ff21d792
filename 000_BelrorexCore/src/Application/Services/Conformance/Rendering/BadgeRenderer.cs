using System.Security;

namespace Belrorex.Core.Application.Services.Conformance.Rendering;

/// <summary>Renders a conformance verdict as a small two-part SVG badge.</summary>
public static class BadgeRenderer
{
    private const int CharWidth = 7;
    private const int Padding = 10;

    /// <summary>No coverage outranks a pass: a walk that probed nothing claims nothing.</summary>
    public static BadgeVerdict ToVerdict(bool passed, bool hasNoCoverage) =>
        hasNoCoverage ? BadgeVerdict.NoCoverage : passed ? BadgeVerdict.Pass : BadgeVerdict.Fail;

    /// <summary>
    /// The badge: <paramref name="label"/> (and the IG label, when one) on the left, the verdict
    /// on the right in its colour.
    /// </summary>
    public static string RenderSvg(BadgeVerdict verdict, string label, string? igLabel)
    {
        var left = string.IsNullOrWhiteSpace(igLabel) ? label : $"{label} · {igLabel}";
        var (right, colour) = verdict switch
        {
            BadgeVerdict.Pass => ("pass", "#2e7d32"),
            BadgeVerdict.Fail => ("fail", "#c62828"),
            _ => ("no coverage", "#757575"),
        };

        var leftWidth = left.Length * CharWidth + Padding * 2;
        var rightWidth = right.Length * CharWidth + Padding * 2;
        var width = leftWidth + rightWidth;
        var leftText = SecurityElement.Escape(left);
        var rightText = SecurityElement.Escape(right);

        return $"""
            <svg xmlns="http://www.w3.org/2000/svg" width="{width}" height="20" role="img" aria-label="{leftText}: {rightText}">
              <title>{leftText}: {rightText}</title>
              <rect width="{leftWidth}" height="20" fill="#555"/>
              <rect x="{leftWidth}" width="{rightWidth}" height="20" fill="{colour}"/>
              <g fill="#fff" font-family="Verdana,DejaVu Sans,sans-serif" font-size="11" text-anchor="middle">
                <text x="{leftWidth / 2}" y="14">{leftText}</text>
                <text x="{leftWidth + rightWidth / 2}" y="14">{rightText}</text>
              </g>
            </svg>
            """;
    }
}
