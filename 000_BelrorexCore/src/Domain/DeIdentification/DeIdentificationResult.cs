namespace Belrorex.Core.Domain.DeIdentification;

/// <summary>The messages of a de-identification run, in input order, and what was changed.</summary>
public sealed record DeIdentificationResult
{
    public required IReadOnlyList<string> DeIdentifiedMessages { get; init; }

    public required DeIdentificationStatistics Statistics { get; init; }
}
