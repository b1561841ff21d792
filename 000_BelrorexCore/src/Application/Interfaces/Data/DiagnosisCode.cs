namespace Belrorex.Core.Application.Interfaces.Data;

/// <summary>
/// One ICD-10 diagnosis code, with the sex and age band it applies to where it is specific to
/// one.
/// </summary>
public sealed record DiagnosisCode
{
    /// <summary>The code with its dot, e.g. <c>E11.9</c>.</summary>
    public required string Code { get; init; }

    public required string Description { get; init; }

    /// <summary>The ICD-10 chapter.</summary>
    public string Category { get; init; } = string.Empty;

    /// <summary>The only administrative sex (<c>F</c> or <c>M</c>) the code applies to; null for both.</summary>
    public string? Sex { get; init; }

    /// <summary>The lowest age in whole years the code applies to; null for no bound.</summary>
    public int? MinAge { get; init; }

    /// <summary>The highest age in whole years the code applies to; null for no bound.</summary>
    public int? MaxAge { get; init; }
}
