namespace Belrorex.Core.Generation;

/// <summary>What a person says about a shared run or recipe: title, description, when and by whom.</summary>
public sealed record RunMeta
{
    public string? Title { get; init; }

    public string? Description { get; init; }

    public DateTime CreatedAt { get; init; }

    public string? CreatedBy { get; init; }
}
