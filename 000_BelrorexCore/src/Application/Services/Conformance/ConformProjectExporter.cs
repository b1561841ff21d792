using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Belrorex.Core.Application.Interfaces.Conformance;
using Belrorex.Core.Domain.Conformance.Project;

namespace Belrorex.Core.Application.Services.Conformance;

/// <summary>
/// Exports a project with its run-state counts and the SHA-256 of the project's JSON (compact,
/// web naming, enums as names), so a reader can check the copy is whole.
/// </summary>
public sealed class ConformProjectExporter : IConformProjectExporter
{
    /// <summary>The export format this build writes.</summary>
    public const int FormatVersion = 1;

    private static readonly JsonSerializerOptions Compact = new(ConformJson.Options) { WriteIndented = false };

    /// <inheritdoc />
    public ConformProjectExport Export(ConformProject project)
    {
        var json = JsonSerializer.Serialize(project, Compact);
        return new ConformProjectExport
        {
            FormatVersion = FormatVersion,
            ExportedAtUtc = DateTimeOffset.UtcNow,
            Project = project,
            RunStates = project.Runs
                .GroupBy(r => r.State)
                .OrderBy(g => g.Key)
                .ToDictionary(g => g.Key, g => g.Count()),
            ProjectSha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(json))),
        };
    }
}
