namespace Belrorex.Core.Domain.Codes;

/// <summary>Whether an API applies to a payer type.</summary>
public enum CmsApplicability
{
    /// <summary>The payer type must offer the API.</summary>
    Required,

    /// <summary>The requirement does not reach the payer type.</summary>
    NotApplicable,

    /// <summary>Required, but the payer type may apply for an exception.</summary>
    ExceptionAvailable,

    /// <summary>The matrix gives no (or no usable) answer.</summary>
    Undetermined,
}
