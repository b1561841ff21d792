using Belrorex.Core.Domain.Codes;

namespace Belrorex.Core.Application.Interfaces.Conformance;

/// <summary>Compiles an applicability matrix into one decision per API and payer type.</summary>
public interface ICmsApplicabilityMatrixCompiler
{
    /// <summary>Compiles <paramref name="matrix"/>; gaps and conflicts become undetermined decisions and warnings.</summary>
    CmsApplicabilityCompilationResult Compile(CmsApplicabilityMatrix matrix);
}
