namespace Belrorex.Migrate.Resume;

/// <summary>What <see cref="ResumePolicyEvaluator"/> decided for one export.</summary>
public enum ResumeDecision
{
    /// <summary>Start a new run (after deleting the checkpoint for <see cref="ResumePolicy.FreshStart"/>).</summary>
    StartFresh,

    /// <summary>Refuse, because a checkpoint exists that the run would overwrite.</summary>
    RefuseClobber,

    /// <summary>Continue from the existing checkpoint.</summary>
    Resume,
}
