namespace Belrorex.Core.Domain.DeIdentification;

/// <summary>What de-identification did to one value.</summary>
public enum DeIdentificationAction
{
    /// <summary>The value was blanked.</summary>
    Removed,

    /// <summary>The value was replaced by a stable pseudonym.</summary>
    Pseudonymized,

    /// <summary>The date was moved by the context's date shift.</summary>
    DateShifted,

    /// <summary>Free text was replaced by a redaction marker.</summary>
    Redacted
}
