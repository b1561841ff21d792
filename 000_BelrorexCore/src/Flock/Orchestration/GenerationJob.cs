namespace Belrorex.Flock.Orchestration;

/// <summary>A population generation job as it stands.</summary>
public sealed record GenerationJob
{
    public required string Id { get; init; }
    public GenerationJobStatus Status { get; init; }

    /// <summary>The patients asked for.</summary>
    public int TotalCount { get; init; }

    /// <summary>The patients made so far.</summary>
    public int GeneratedCount { get; init; }

    public double ProgressPercent => TotalCount == 0 ? 0 : Math.Round(100.0 * GeneratedCount / TotalCount, 1);

    /// <summary>The seed the job uses; generating again with it gives the same population the same day.</summary>
    public int Seed { get; init; }

    public DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>How many population rules the finished population breaks.</summary>
    public int ValidationErrorCount { get; init; }
}
