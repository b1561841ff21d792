namespace Belrorex.Flock.Orchestration;

/// <summary>Where a population generation job is.</summary>
public enum GenerationJobStatus
{
    Running,
    Completed,
    Failed,
}
