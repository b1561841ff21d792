namespace Belrorex.Migrate.Resume;

/// <summary>Turns a <see cref="ResumePolicy"/> and the presence of a checkpoint into a <see cref="ResumeDecision"/>.</summary>
public static class ResumePolicyEvaluator
{
    /// <summary>Decides how the export starts.</summary>
    public static ResumeDecision Decide(ResumePolicy policy, bool hasCheckpoint) => policy switch
    {
        ResumePolicy.ResumeFromCheckpoint => hasCheckpoint ? ResumeDecision.Resume : ResumeDecision.StartFresh,
        ResumePolicy.FreshStart => ResumeDecision.StartFresh,
        _ => hasCheckpoint ? ResumeDecision.RefuseClobber : ResumeDecision.StartFresh,
    };

    /// <summary>The operator message for a refused run.</summary>
    public static string RefuseClobberMessage(string outputDirectory) =>
        $"The output directory '{outputDirectory}' holds the checkpoint of an interrupted export. " +
        "Resume it, or start fresh to discard the checkpoint; a new run will not overwrite it.";
}
