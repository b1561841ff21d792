using Belrorex.Core.Domain.Conformance.Project;

namespace Belrorex.Core.Application.Interfaces.Conformance;

/// <summary>Makes the portable copy of a conformance project.</summary>
public interface IConformProjectExporter
{
    /// <summary>Exports <paramref name="project"/>.</summary>
    ConformProjectExport Export(ConformProject project);
}
