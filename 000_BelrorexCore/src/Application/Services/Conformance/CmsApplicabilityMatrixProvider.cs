using System.Text.Json;
using Belrorex.Core.Application.Interfaces.Conformance;
using Belrorex.Core.Domain.Codes;
using Belrorex.Core.Infrastructure.Standards.HL7;

namespace Belrorex.Core.Application.Services.Conformance;

/// <summary>
/// The CMS-0057-F applicability matrices shipped as <c>cms-0057-f-applicability-*.json</c>, one
/// file per dataset version.
/// </summary>
public sealed class CmsApplicabilityMatrixProvider : ICmsApplicabilityMatrixProvider
{
    private const string FilePrefix = "cms-0057-f-applicability-";

    private readonly Lazy<IReadOnlyDictionary<string, string>> _filesByVersion = new(FindFiles);

    /// <inheritdoc />
    public IReadOnlyList<string> AvailableVersions =>
        _filesByVersion.Value.Keys.Order(StringComparer.Ordinal).ToArray();

    /// <inheritdoc />
    public Result<CmsApplicabilityMatrix> GetMatrix(string version)
    {
        if (!_filesByVersion.Value.TryGetValue(version, out var file))
        {
            return Result<CmsApplicabilityMatrix>.Failure(Error.Create(
                "CONFORM_CMS_APPLICABILITY_UNKNOWN_VERSION",
                $"This build carries no CMS-0057-F applicability matrix for version '{version}'."));
        }

        try
        {
            using var stream = ReferenceDataJson.Open(file);
            var matrix = JsonSerializer.Deserialize<CmsApplicabilityMatrix>(stream, ConformJson.Options);
            return matrix is not null && matrix.Version == version
                ? Result<CmsApplicabilityMatrix>.Success(matrix)
                : Corrupt(file, "its version does not match its file name");
        }
        catch (JsonException ex)
        {
            return Corrupt(file, ex.Message);
        }
    }

    private static Result<CmsApplicabilityMatrix> Corrupt(string file, string why) =>
        Result<CmsApplicabilityMatrix>.Failure(Error.Create(
            "CONFORM_CMS_APPLICABILITY_CORRUPT", $"The applicability matrix '{file}' cannot be read: {why}."));

    private static IReadOnlyDictionary<string, string> FindFiles() =>
        ConformJson.ShippedFiles(FilePrefix).ToDictionary(
            f => f[FilePrefix.Length..^".json".Length],
            f => f,
            StringComparer.Ordinal);
}
