namespace Belrorex.Bridge.Services.Direct;

/// <summary>Reads <c>cohort_document</c> rows from the shared durable store.</summary>
public interface ICohortDocumentService
{
    /// <summary>The documents of a cohort, oldest first.</summary>
    Task<IReadOnlyList<CohortDocument>> GetByCohortAsync(string cohortId, CancellationToken ct = default);

    /// <summary>One document, or null when no row has that id.</summary>
    Task<CohortDocument?> GetAsync(string documentId, CancellationToken ct = default);
}
