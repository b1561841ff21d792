namespace Belrorex.Core.Domain.Codes;

/// <summary>
/// One dataset version of the CMS-0057-F applicability matrix: which API each payer type must
/// offer, and from when.
/// </summary>
public sealed record CmsApplicabilityMatrix
{
    /// <summary>The dataset version, e.g. <c>2024-01</c>.</summary>
    public required string Version { get; init; }

    /// <summary>The rule the matrix reads, e.g. <c>CMS-0057-F</c>.</summary>
    public required string RuleId { get; init; }

    /// <summary>The APIs (rows).</summary>
    public IReadOnlyList<CmsApplicabilityApi> Apis { get; init; } = [];

    /// <summary>The payer types (columns).</summary>
    public IReadOnlyList<CmsPayerType> PayerTypes { get; init; } = [];

    /// <summary>The cells given; a row and column pair without a cell is undetermined.</summary>
    public IReadOnlyList<CmsApplicabilityCell> Cells { get; init; } = [];
}

/// <summary>One API the rule names.</summary>
/// <param name="Id">The API id, e.g. <c>patient-access</c>.</param>
/// <param name="Name">Its display name.</param>
/// <param name="ImplementationGuides">The IGs the API is built on.</param>
public sealed record CmsApplicabilityApi(string Id, string Name, IReadOnlyList<string> ImplementationGuides);

/// <summary>One impacted payer type.</summary>
/// <param name="Id">The payer type id, e.g. <c>ma</c>.</param>
/// <param name="Name">Its display name.</param>
public sealed record CmsPayerType(string Id, string Name);

/// <summary>One cell of the matrix.</summary>
/// <param name="Api">The API id.</param>
/// <param name="PayerType">The payer type id.</param>
/// <param name="Status"><c>required</c>, <c>not-applicable</c> or <c>exception-available</c>.</param>
/// <param name="ComplianceDate">The date the requirement applies from.</param>
/// <param name="Note">A reader's note.</param>
public sealed record CmsApplicabilityCell(string Api, string PayerType, string Status, DateOnly? ComplianceDate, string? Note);
