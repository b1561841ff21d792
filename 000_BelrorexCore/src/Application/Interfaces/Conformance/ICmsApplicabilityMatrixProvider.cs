using Belrorex.Core.Domain.Codes;

namespace Belrorex.Core.Application.Interfaces.Conformance;

/// <summary>The CMS-0057-F applicability matrix versions this build carries.</summary>
public interface ICmsApplicabilityMatrixProvider
{
    /// <summary>The dataset versions, oldest first (the last is the default).</summary>
    IReadOnlyList<string> AvailableVersions { get; }

    /// <summary>
    /// The matrix of one version. Fails with <c>CONFORM_CMS_APPLICABILITY_UNKNOWN_VERSION</c>
    /// for a version the build does not carry.
    /// </summary>
    Result<CmsApplicabilityMatrix> GetMatrix(string version);
}
