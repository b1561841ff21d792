namespace Belrorex.Flock.Generation;

/// <summary>A LOINC coded lab result with its reference range and flag (<c>L</c>, <c>N</c> or <c>H</c>).</summary>
public sealed record SyntheticLabResult(
    Guid Id,
    string LoincCode,
    string Name,
    decimal Value,
    string Unit,
    decimal ReferenceLow,
    decimal ReferenceHigh,
    string Flag,
    DateTime CollectedAt);
