namespace Belrorex.Core.Domain.DeIdentification;

/// <summary>Counts of what a de-identification run changed.</summary>
public sealed record DeIdentificationStatistics
{
    /// <summary>Fields whose value was changed (removed, pseudonymised, shifted or redacted).</summary>
    public int FieldsModified { get; init; }

    /// <summary>Dates moved by the date shift.</summary>
    public int DatesShifted { get; init; }

    /// <summary>Identifiers (patient ids, account and visit numbers and the like) pseudonymised.</summary>
    public int TotalIdentifiersProcessed { get; init; }
}
