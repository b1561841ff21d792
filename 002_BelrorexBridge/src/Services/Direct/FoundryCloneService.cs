using Belrorex.Bridge.Auth;
using Belrorex.Core;
using Belrorex.Loft.Data;
using Belrorex.Loft.Intelligence.Models;
using Belrorex.Loft.NetworkIntelligence;

namespace Belrorex.Bridge.Services.Direct;

/// <summary>
/// <see cref="IFoundryCloneService"/> over the Direct services. The organisation is the tenant's
/// (<see cref="TenantContext.OrgId"/>); a caller without one (a local, unsigned-in host) works in
/// the empty organisation id.
/// </summary>
public sealed class FoundryCloneService : IFoundryCloneService
{
    private readonly TenantContext _tenant;
    private readonly GroupService _groups;
    private readonly MetricsViewService _metrics;
    private readonly CorpusService _corpus;
    private readonly TemplateService _templates;
    private readonly PackageHistoryService _packages;
    private readonly ICohortDocumentService _cohortDocuments;

    public FoundryCloneService(
        TenantContext tenant,
        GroupService groups,
        MetricsViewService metrics,
        CorpusService corpus,
        TemplateService templates,
        PackageHistoryService packages,
        ICohortDocumentService cohortDocuments)
    {
        _tenant = tenant;
        _groups = groups;
        _metrics = metrics;
        _corpus = corpus;
        _templates = templates;
        _packages = packages;
        _cohortDocuments = cohortDocuments;
    }

    /// <inheritdoc />
    public Task<Result<IReadOnlyList<InterfaceGroupView>>> GetGroupsAsync(CancellationToken ct = default) =>
        _groups.GetGroupsAsync(Guid.TryParse(_tenant.OrgId, out var orgId) ? orgId : Guid.Empty, ct);

    /// <inheritdoc />
    public Task<MetricsView> GetMetricsAsync(TimeSpan window) => _metrics.GetViewAsync(window);

    /// <inheritdoc />
    public Task<Result<IReadOnlyList<MessageRecord>>> GetCorpusAsync(
        Guid interfaceId, string? messageType, int limit, CancellationToken ct = default) =>
        _corpus.GetMessagesAsync(interfaceId, messageType, limit, ct);

    /// <inheritdoc />
    public Task<Result<MessageTemplateRecord>> ExtractTemplateAsync(string hl7Message) => _templates.ExtractAsync(hl7Message);

    /// <inheritdoc />
    public Result<IReadOnlyList<PackageHistoryEntry>> GetPackageHistory(string contextId) => _packages.GetHistory(contextId);

    /// <inheritdoc />
    public Task<IReadOnlyList<CohortDocument>> GetCohortDocumentsAsync(string cohortId, CancellationToken ct = default) =>
        _cohortDocuments.GetByCohortAsync(cohortId, ct);

    /// <inheritdoc />
    public Task<CohortDocument?> GetCohortDocumentAsync(string documentId, CancellationToken ct = default) =>
        _cohortDocuments.GetAsync(documentId, ct);
}
