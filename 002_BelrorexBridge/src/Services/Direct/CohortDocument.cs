namespace Belrorex.Bridge.Services.Direct;

/// <summary>One row of <c>cohort_document</c>: a document (e.g. a generated message set or a report) kept for a cohort.</summary>
public sealed record CohortDocument(
    string DocumentId,
    string CohortId,
    string DocumentType,
    string Content,
    DateTimeOffset CreatedAt);
