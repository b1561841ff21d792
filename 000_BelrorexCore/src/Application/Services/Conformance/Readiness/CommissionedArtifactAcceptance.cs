namespace Belrorex.Core.Application.Services.Conformance.Readiness;

/// <summary>One reason a commissioned artifact was refused.</summary>
public sealed record CommissionedArtifactAcceptanceFailure(string Code, string Detail);

/// <summary>The outcome of evaluating a commissioned artifact for import.</summary>
public sealed record CommissionedArtifactAcceptance(IReadOnlyList<CommissionedArtifactAcceptanceFailure> Failures)
{
    /// <summary>True when nothing refused the artifact.</summary>
    public bool IsAccepted => Failures.Count == 0;
}
