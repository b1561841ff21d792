namespace Belrorex.Core.Application.Services.Conformance.Rendering;

/// <summary>What a conformance badge says.</summary>
public enum BadgeVerdict
{
    /// <summary>Every probe passed.</summary>
    Pass,

    /// <summary>Something failed.</summary>
    Fail,

    /// <summary>Nothing was probed, so nothing can be claimed.</summary>
    NoCoverage,
}
