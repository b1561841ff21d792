namespace Belrorex.Flock.Generation;

/// <summary>An ICD-10-CM coded diagnosis recorded at an encounter.</summary>
public sealed record SyntheticDiagnosis(Guid Id, string Code, string Description, DateOnly RecordedOn);
