using Belrorex.Core;
using Belrorex.Loft.Data;
using Belrorex.Loft.Intelligence.Models;
using Belrorex.Loft.NetworkIntelligence;

namespace Belrorex.Bridge.Services.Direct;

/// <summary>
/// The Foundry-clone surface (ADR-062): the per-capability Direct services behind one
/// facade, scoped to the caller's organisation.
/// </summary>
public interface IFoundryCloneService
{
    /// <summary>The caller's interfaces by group.</summary>
    Task<Result<IReadOnlyList<InterfaceGroupView>>> GetGroupsAsync(CancellationToken ct = default);

    /// <summary>Loft's metrics over the last <paramref name="window"/>.</summary>
    Task<MetricsView> GetMetricsAsync(TimeSpan window);

    /// <summary>An interface's recorded messages.</summary>
    Task<Result<IReadOnlyList<MessageRecord>>> GetCorpusAsync(Guid interfaceId, string? messageType, int limit, CancellationToken ct = default);

    /// <summary>The template of an HL7 message.</summary>
    Task<Result<MessageTemplateRecord>> ExtractTemplateAsync(string hl7Message);

    /// <summary>The packages installed in an artifact context.</summary>
    Result<IReadOnlyList<PackageHistoryEntry>> GetPackageHistory(string contextId);

    /// <summary>A cohort's documents.</summary>
    Task<IReadOnlyList<CohortDocument>> GetCohortDocumentsAsync(string cohortId, CancellationToken ct = default);

    /// <summary>One cohort document, or null.</summary>
    Task<CohortDocument?> GetCohortDocumentAsync(string documentId, CancellationToken ct = default);
}
