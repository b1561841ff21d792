using Belrorex.Core.Application.Interfaces.Conformance;
using Belrorex.Core.Domain.Conformance.Project;

namespace Belrorex.Core.Application.Services.Conformance;

/// <summary>
/// Adds a handoff's endpoints to a project. Base URLs are compared without case in scheme and
/// host and without a trailing slash; one the project already tests is skipped. The source's
/// runs are counted, not imported.
/// </summary>
public sealed class ConformHandoffImporter : IConformHandoffImporter
{
    /// <inheritdoc />
    public Result<ConformHandoffImportResult> Import(ConformProject project, ConformHandoff handoff, DateTimeOffset now)
    {
        var known = project.Endpoints.Select(e => Normalize(e.BaseUrl)).ToHashSet(StringComparer.Ordinal);
        var endpoints = project.Endpoints.ToList();
        var added = new List<string>();
        var skipped = new List<string>();

        foreach (var source in handoff.Endpoints)
        {
            if (!Uri.TryCreate(source.BaseUrl, UriKind.Absolute, out _))
            {
                return Result<ConformHandoffImportResult>.Failure(Error.Create(
                    "CONFORM_HANDOFF_INVALID", $"Handoff '{handoff.HandoffId}' holds an unusable base URL '{source.BaseUrl}'."));
            }

            var baseUrl = Normalize(source.BaseUrl);
            if (!known.Add(baseUrl))
            {
                skipped.Add(source.BaseUrl);
                continue;
            }

            var endpoint = new ConformProjectEndpoint
            {
                EndpointId = Guid.NewGuid().ToString("n"),
                BaseUrl = source.BaseUrl.TrimEnd('/'),
                Name = source.Name,
                SourceHandoffId = handoff.HandoffId,
            };
            endpoints.Add(endpoint);
            added.Add(endpoint.EndpointId);
        }

        return Result<ConformHandoffImportResult>.Success(new ConformHandoffImportResult
        {
            Project = project with { Endpoints = endpoints, UpdatedAtUtc = now },
            AddedEndpointIds = added,
            SkippedBaseUrls = skipped,
            RunsNotImported = handoff.Endpoints.Sum(e => e.Runs.Count),
            SourceOmissions = handoff.Omissions,
        });
    }

    private static string Normalize(string baseUrl) =>
        Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out var uri)
            ? $"{uri.Scheme}://{uri.Authority}{uri.AbsolutePath.TrimEnd('/')}{uri.Query}"
            : baseUrl.Trim().TrimEnd('/');
}
