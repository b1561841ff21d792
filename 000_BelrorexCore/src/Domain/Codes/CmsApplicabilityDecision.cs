namespace Belrorex.Core.Domain.Codes;

/// <summary>The compiled answer for one API and payer type.</summary>
public sealed record CmsApplicabilityDecision
{
    /// <summary>The API id.</summary>
    public required string ApiId { get; init; }

    /// <summary>The API's display name.</summary>
    public required string ApiName { get; init; }

    /// <summary>The payer type id.</summary>
    public required string PayerTypeId { get; init; }

    /// <summary>The payer type's display name.</summary>
    public required string PayerTypeName { get; init; }

    /// <summary>The decision.</summary>
    public required CmsApplicability Applicability { get; init; }

    /// <summary>The date it applies from, when required.</summary>
    public DateOnly? ComplianceDate { get; init; }

    /// <summary>The IGs to conform to, when it applies.</summary>
    public IReadOnlyList<string> ImplementationGuides { get; init; } = [];

    /// <summary>The matrix's note for the cell.</summary>
    public string? Note { get; init; }
}
