namespace Belrorex.Loft.Evidence;

/// <summary>
/// Taxonomy of catch categories used to classify validation findings
/// for the clinical-safety narrative. Each category maps to a real,
/// defensible clinical consequence.
/// </summary>
public enum CatchCategory
{
    /// <summary>
    /// Medication order message failed structural validation
    /// (e.g., missing RXE segment) — order would
    /// have silently failed at the receiving system.
    /// </summary>
    MedicationOrderMalformed,

    /// <summary>
    /// Lab result message contained corrupted component fields or
    /// failed OBX-2 value type validation.
    /// </summary>
    LabResultCorrupted,

    /// <summary>
    /// MRN or PID-3 patient identifier contained unaccepted characters
    /// or failed check-digit validation — potential patient misidentification.
    /// </summary>
    PatientIdentityMismatch,

    /// <summary>
    /// Critical required field (MRN, order/accession, controlling
    /// procedure code) was empty or missing, leading to receiver rejection.
    /// </summary>
    CriticalFieldMissing,

    /// <summary>
    /// Catch that did not crisply match the other taxonomy categories.
    /// </summary>
    Other,

    /// <summary>
    /// X12 claim transaction failed structural validation.
    /// </summary>
    X12ClaimStructuralFailure,

    /// <summary>
    /// X12 remittance transaction failed structural validation.
    /// </summary>
    X12RemittanceStructuralFailure,

    /// <summary>
    /// X12 acknowledgment transaction failed structural validation.
    /// </summary>
    X12AcknowledgmentStructuralFailure,

    /// <summary>
    /// X12 interchange or group envelope failed integrity checks.
    /// </summary>
    X12EnvelopeIntegrityFailure
}
