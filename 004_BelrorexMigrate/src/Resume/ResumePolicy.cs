namespace Belrorex.Migrate.Resume;

/// <summary>What an export does when its output directory already holds a checkpoint.</summary>
public enum ResumePolicy
{
    /// <summary>Refuse to start while a checkpoint exists, so an interrupted run is never overwritten.</summary>
    RefuseIfCheckpointExists,

    /// <summary>The run must start on fresh output: an existing checkpoint is refused the same way.</summary>
    RequireFreshOutput,

    /// <summary>Continue from the existing checkpoint; with none, start a new run.</summary>
    ResumeFromCheckpoint,

    /// <summary>Delete any existing checkpoint and start a new run.</summary>
    FreshStart,
}
