using Belrorex.Core.Domain.Conformance.Project;

namespace Belrorex.Core.Application.Interfaces.Conformance;

/// <summary>Adds a claimed handoff's endpoints to a project.</summary>
public interface IConformHandoffImporter
{
    /// <summary>
    /// Imports <paramref name="handoff"/> into <paramref name="project"/> at <paramref name="now"/>:
    /// endpoints whose base URL the project already tests are skipped, source runs are counted.
    /// </summary>
    Result<ConformHandoffImportResult> Import(ConformProject project, ConformHandoff handoff, DateTimeOffset now);
}
